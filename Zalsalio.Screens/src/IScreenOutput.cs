/*
 * Declares a screen output driven by Begin, Frame, Clear and Off, and the raw USB transfers it
 * uses.
 */
namespace Zalsalio.Screens;

internal interface IScreenOutput : IDisposable {
	bool Started { get; }
	void Begin();
	void Frame(byte[] pixels);
	void Clear();
	void Off();
}

internal interface IScreenUsb : IDisposable {
	byte[] Control(byte request, ushort value, byte[] bytes, bool input);
	void Write(byte endpoint, byte[] bytes);
	byte[] Read(byte endpoint, int count);
}
