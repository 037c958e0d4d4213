namespace Zalsalio.Screens;

internal static partial class SimagicConspitScreenTests {
    /// <summary>
    /// Test double that records every control request and keeps the last bulk write; request 0
    /// answers with Geometry, other requests echo their buffer.
    /// </summary>
    private sealed class ScreenUsb : IScreenUsb {
        public byte Endpoint;
        public byte[] Pixels;
        public bool Fail;
        public byte[] Geometry = [224, 1, 86, 3, 1, 0, 0];
        public List<(byte Request, byte[] Bytes)> Commands = [];
        public byte[] Control(byte request, ushort value, byte[] bytes, bool input) {
            Commands.Add((request, bytes.ToArray()));
            return request == 0 ? Geometry : bytes;
        }
        /// <summary>
        /// Fail makes a bulk write throw, so tests can leave a transfer half done.
        /// </summary>
        public void Write(byte endpoint, byte[] bytes) { if (Fail) throw new IOException(); Endpoint = endpoint; Pixels = bytes.ToArray(); }
        public byte[] Read(byte endpoint, int count) => throw new NotSupportedException();
        public void Dispose() { }
    }
}
