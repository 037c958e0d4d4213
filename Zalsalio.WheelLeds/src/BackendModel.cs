/*
 * Describes one wheel LED model for a backend. The constructor supplies its identity, channel
 * count and LED groups. Hardware details and the optional serial, HID, API and RaceHub match
 * records are set through init-only properties, which default to empty, zero or null.
 */
using System.Collections.Generic;

namespace Zalsalio.WheelLeds
{
    internal sealed record BackendModel(string ModelId, string Name, string Backend, int ChannelCount, LedGroup[] Groups)
    {
        public string WheelType { get; init; } = "";
        public int[] WheelCodes { get; init; } = System.Array.Empty<int>();
        public string ModuleType { get; init; } = "";
        public string ColorFormat { get; init; } = "Rgb565";
        public LedEntry[] Leds { get; init; } = System.Array.Empty<LedEntry>();
        public string[] Aliases { get; init; } = System.Array.Empty<string>();
        public int RpmCount { get; init; }
        public int FlagCount { get; init; }
        public int ButtonCount { get; init; }
        public int[] ButtonMap { get; init; } = System.Array.Empty<int>();
        public int KnobCount { get; init; }
        public int VendorId { get; init; }
        public int ProductId { get; init; }
        public int[] AlternateProductIds { get; init; } = System.Array.Empty<int>();
        public int[] HardwareChannels { get; init; } = System.Array.Empty<int>();
        /// <summary>
        /// Each instance gets its own empty dictionary unless one is supplied at initialization.
        /// </summary>
        public Dictionary<int, string> ColorOrderOverrides { get; init; } = new();
        public SerialMatch? Serial { get; init; }
        public HidMatch? Hid { get; init; }
        public ApiMatch? Api { get; init; }
        public RaceHubMatch? RaceHub { get; init; }

        /// <summary>
        /// Built anew on each read; exposes only id, name, channels and the same Groups array, with
        /// status fixed to experimental.
        /// </summary>
        public object Public => new
        {
            id = ModelId,
            name = Name,
            channels = ChannelCount,
            groups = Groups,
            status = "experimental",
        };
    }
}
