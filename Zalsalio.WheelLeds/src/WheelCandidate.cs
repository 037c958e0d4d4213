/*
 * Links a device id, its model and an IWheelOutput factory; Public adds the model's summary.
 */
namespace Zalsalio.WheelLeds
{
    internal sealed record WheelCandidate(string DeviceId, BackendModel Model, Func<IWheelOutput> Open)
    {
        public object Public => new { id = DeviceId, modelId = Model.ModelId, model = Model.Name, channels = Model.ChannelCount, wheel = Model.Public };
    }
}
