/*
 * Exercises the producer side of the shared race hub region against a temporary file. The
 * constructor writes a header that lays out six regions one after another, sizes the file to match
 * and parses the header into a snapshot. Open maps that file afresh for each producer under a
 * lease scope unique to the test instance, and both tests check refusals by their RaceHubFailure
 * reason.
 */
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using Zalsalio.DeviceNative;

namespace Zalsalio.Tests;

public sealed class RaceHubProducerTests : IDisposable
{
    /// <summary>
    /// Header plus the six region sizes laid out in the constructor: two of 1,536,000 bytes, two of
    /// 60 and two of 24.
    /// </summary>
    private const long MappedBytes = RaceHubSnapshot.HeaderBytes + 1_536_000 * 2 + 60 * 2 + 24 * 2;
    private readonly string path = Path.GetTempFileName();
    private readonly string scope = $@"Local\RaceHubProducerTests-{Guid.NewGuid()}";
    private readonly RaceHubSnapshot snapshot;

    public RaceHubProducerTests()
    {
        // Named maps exist only on Windows, so each producer maps the same temp file instead.
        var header = new byte[RaceHubSnapshot.HeaderBytes];
        void Int(int offset, int value) => BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(offset), value);
        Int(4, 800); Int(8, 480); Int(12, 15); Int(16, 6); Int(20, 2); header[32] = 1;
        long address = RaceHubSnapshot.HeaderBytes;
        // Regions are packed back to back after the header. Each start goes as a 64-bit value at
        // 40 + 8 × index and each size as a 32-bit value at 88 + 4 × index, so region 1 starts at
        // HeaderBytes + 1,536,000 and region 2 at HeaderBytes + 3,072,000.
        for (int index = 0; index < 6; index++)
        {
            int size = index < 2 ? 1_536_000 : index < 4 ? 60 : 24;
            BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(40 + index * 8), address);
            Int(88 + index * 4, size);
            address += size;
        }
        using (var file = File.OpenWrite(path)) { file.SetLength(MappedBytes); file.Write(header); }
        snapshot = RaceHubSnapshot.ReadHeader(header, MappedBytes);
    }

    private RaceHubProducer Open(RaceHubComponent component)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        // leaveOpen is false, so the stream is closed together with the map.
        var map = MemoryMappedFile.CreateFromFile(stream, null, MappedBytes, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
        return new RaceHubProducer(map, map.CreateViewAccessor(), component, snapshot, scope);
    }

    [Fact]
    public void FramesOfTheWrongSizeOrComponentAreRefused()
    {
        using var leds = Open(RaceHubComponent.Leds);
        using var display = Open(RaceHubComponent.Display);
        void Refused(Action write) => Assert.Equal(RaceHubFailureReason.Frame, Assert.Throws<RaceHubFailure>(write).Reason);
        // The LED component takes exactly 60 and 24 bytes and the display exactly 800 × 480 × 4,
        // and neither accepts the other's frame.
        Refused(() => leds.WriteLeds(new byte[59], new byte[24]));
        Refused(() => leds.WriteLeds(new byte[60], new byte[25]));
        Refused(() => leds.WriteDisplay(new byte[800 * 480 * 4]));
        Refused(() => display.WriteDisplay(new byte[800 * 480 * 4 - 1]));
        Refused(() => display.WriteLeds(new byte[60], new byte[24]));
        // Writes of the right size still succeed after the refusals above.
        leds.WriteLeds(new byte[60], new byte[24]);
        display.WriteDisplay(new byte[800 * 480 * 4]);
    }

    [Fact]
    public void WritingAfterDisposeIsRefusedAndASecondDisposeDoesNothing()
    {
        var leds = Open(RaceHubComponent.Leds);
        leds.WriteLeds(new byte[60], new byte[24]);
        leds.Dispose();
        Assert.Equal(RaceHubFailureReason.Closed, Assert.Throws<RaceHubFailure>(() => leds.WriteLeds(new byte[60], new byte[24])).Reason);
        leds.Dispose();
        // The lease was released, so the component can be opened again.
        using var again = Open(RaceHubComponent.Leds);
        again.WriteLeds(new byte[60], new byte[24]);
    }

    public void Dispose() => File.Delete(path);
}
