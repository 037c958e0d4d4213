/*
 * Self-checks for the RaceHub shared-memory path, each result reported through the check callback.
 * It first tests the RGB565-to-BGRA screen encoder on four colours. It then writes a header into a
 * mapped temporary file and opens LED and display producers over their own maps of that file. It
 * verifies leases, double-buffered publication chosen by sequence parity, clearing when a producer
 * is disposed, rejection after a header change or by an outside owner, and header bounds. The
 * steps share one mapping and must run in this order, because each check reads the state that
 * earlier writes left behind.
 */
using Zalsalio.DeviceNative;
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace Zalsalio.Screens;

internal static class RaceHubScreenTests
{
  internal static void Run(Action<bool, string> check)
  {
    // Four little-endian RGB565 pixels, 0xF800, 0x07E0, 0x001F and 0xFFFF. The expected output
    // gives each as B, G, R and alpha 255, so the first becomes 0, 0, 255, 255.
    var pixels = new byte[] { 0, 248, 224, 7, 31, 0, 0xFF, 0xFF };
    var expected = new byte[]
    {
        0, 0, 255, 255,
        0, 255, 0, 255,
        255, 0, 0, 255,
        255, 255, 255, 255
    };
    check(AsetekScreenOutput.EncodeBgra(pixels).SequenceEqual(expected),
        "RaceHub screen converts RGB565 primary colors to BGRA without changing LED RGBA order");

    // A fresh GUID in the name keeps concurrent runs from opening each other's leases.
    var name = $@"Local\RenroTiaRaceHubTests-{Guid.NewGuid()}";
    // Named maps exist only on Windows, so every producer maps one shared temp file instead; it
    // is deleted when this test's own map closes.
    var path = Path.GetTempFileName();
    // The header, then two BGRA screen buffers, two LED and two rev buffers.
    const long mappedBytes = 800L * 480 * 4 * 2 + RaceHubSnapshot.HeaderBytes + 60 * 2 + 24 * 2;
    // Each call opens its own FileStream on the temp file and wraps it in an unnamed map of
    // mappedBytes. With leaveOpen false, the stream's lifetime is tied to its map, and sharing
    // Delete lets these handles coexist with the one opened DeleteOnClose.
    MemoryMappedFile Map(FileOptions options) => MemoryMappedFile.CreateFromFile(new FileStream(path, FileMode.Open,
        FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete, 4096, options), null, mappedBytes,
        MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
    // Open captures this variable, so it must be assigned from the written header before the first
    // Open call.
    RaceHubSnapshot snapshot = default;
    RaceHubProducer Open(RaceHubComponent component)
    {
      var mapping = Map(FileOptions.None);
      // Each producer gets a separate map and view, the header snapshot, and one lease name shared
      // by every producer in this run.
      return new RaceHubProducer(mapping, mapping.CreateViewAccessor(), component, snapshot, $"{name}-lease");
    }
    using var mapping = Map(FileOptions.DeleteOnClose);
    using var accessor = mapping.CreateViewAccessor();
    var header = Header();
    accessor.WriteArray(0, header, 0, header.Length);
    snapshot = RaceHubSnapshot.Read(accessor);
    var ledProducer = Open(RaceHubComponent.Leds);
    var secondUnavailable = false;
    // A second LED lease must fail with Busy. The using disposes it if it opens anyway.
    try { using var rejected = Open(RaceHubComponent.Leds); }
    catch (RaceHubFailure failure) { secondUnavailable = failure.Reason == RaceHubFailureReason.Busy; }
    check(secondUnavailable, "RaceHub component lease rejects a second LED writer");

    // The test expects a Display lease to open while the LED lease is still held.
    var displayProducer = Open(RaceHubComponent.Display);
    var leds = new byte[60];
    var rpm = new byte[24];
    leds[0] = 255;
    leds[3] = 255;
    rpm[1] = 255;
    // The display input is 800 × 480 × 2 × 2 = 1,536,000 bytes, and later checks read byte 2 back
    // from the published display buffer.
    var display = new byte[800 * 480 * 2 * 2];
    display[2] = 255;
    display[3] = 255;
    ledProducer.WriteLeds(leds, rpm);
    displayProducer.WriteDisplay(display);
    var publishedSnapshot = RaceHubSnapshot.Read(accessor);
    // Sequence parity picks the live buffer of each pair. Addresses 0–1 are display, 2–3 LEDs and
    // 4–5 rev, so sequence 3 reads indices 1, 3 and 5.
    var publishedBuffer = (int)(publishedSnapshot.Sequence % 2);
    check(accessor.ReadByte(publishedSnapshot.Addresses[2 + publishedBuffer]) == 255 &&
        accessor.ReadByte(publishedSnapshot.Addresses[4 + publishedBuffer] + 1) == 255 &&
        accessor.ReadByte(publishedSnapshot.Addresses[publishedBuffer] + 2) == 255,
        "Screen publication preserves the currently published rev and flag frame across buffer flips");

    // The value 17 tells the new LED frame apart from the old one, while display byte 2 must still
    // read 255.
    leds[0] = 17;
    ledProducer.WriteLeds(leds, rpm);
    publishedSnapshot = RaceHubSnapshot.Read(accessor);
    publishedBuffer = (int)(publishedSnapshot.Sequence % 2);
    check(accessor.ReadByte(publishedSnapshot.Addresses[publishedBuffer] + 2) == 255 &&
        accessor.ReadByte(publishedSnapshot.Addresses[2 + publishedBuffer]) == 17,
        "LED publication carries the latest display forward instead of rolling it back");

    // After byte 36 is set to 1, one more display write must leave the sequence at exactly 5, with
    // LED value 17 in the newly live LED buffer.
    accessor.Write(36, (byte)1);
    displayProducer.WriteDisplay(display);
    publishedSnapshot = RaceHubSnapshot.Read(accessor);
    check(publishedSnapshot.Sequence == 5 &&
        accessor.ReadByte(publishedSnapshot.Addresses[2 + (int)(publishedSnapshot.Sequence % 2)]) == 17,
        "RaceHub reader state advances publication by2 without losing the other component");

    // Disposing the LED producer must zero the live LED buffer but keep display byte 2 at 255 and
    // Present set.
    ledProducer.Dispose();
    publishedSnapshot = RaceHubSnapshot.Read(accessor);
    var ledsClearedBuffer = (int)(publishedSnapshot.Sequence % 2);
    check(publishedSnapshot.Present && accessor.ReadByte(publishedSnapshot.Addresses[2 + ledsClearedBuffer]) == 0 &&
        accessor.ReadByte(publishedSnapshot.Addresses[ledsClearedBuffer] + 2) == 255,
        "Stopping LED output clears LEDs while preserving live screen pixels and producer presence");
    // The LED lease is reopened with leds[0] still 17, so the next check can show that stopping
    // the display leaves this frame in place.
    ledProducer = Open(RaceHubComponent.Leds);
    ledProducer.WriteLeds(leds, rpm);

    displayProducer.Dispose();
    publishedSnapshot = RaceHubSnapshot.Read(accessor);
    var displayClearedBuffer = (int)(publishedSnapshot.Sequence % 2);
    check(publishedSnapshot.Present && accessor.ReadByte(publishedSnapshot.Addresses[displayClearedBuffer] + 2) == 0 &&
        accessor.ReadByte(publishedSnapshot.Addresses[2 + displayClearedBuffer]) == 17,
        "Stopping screen output clears pixels while preserving LED output and producer presence");

    // Changing the int at offset 20 under open producers must make the next write fail with
    // Changed.
    accessor.Write(20, 1);
    var changedWheelRejected = false;
    try { ledProducer.WriteLeds(leds, rpm); }
    catch (RaceHubFailure failure) { changedWheelRejected = failure.Reason == RaceHubFailureReason.Changed; }
    ledProducer.Dispose();
    // publishedSnapshot still holds the state read after the display stop, so this reads the same
    // LED buffer that held 17 then.
    check(changedWheelRejected && accessor.ReadByte(publishedSnapshot.Addresses[2 + displayClearedBuffer]) == 17 &&
        accessor.ReadByte(RaceHubSnapshot.PresentOffset) == 1,
        "Changed wheel rejects frames and releases its lease without altering the replacement wheel payload or presence");
    // Restoring the header undoes the offset-20 change. Setting the presence byte while no
    // producer is open here makes the mapping look owned from outside.
    accessor.WriteArray(0, header, 0, header.Length);
    accessor.Write(RaceHubSnapshot.PresentOffset, (byte)1);

    var externalOwnerRejected = false;
    try { using var rejected = Open(RaceHubComponent.Display); }
    catch (RaceHubFailure failure) { externalOwnerRejected = failure.Reason == RaceHubFailureReason.Busy; }
    check(externalOwnerRejected, "Preexisting external RaceHub producer cannot be adopted by RenroTia");

    // Offsets 4 and 8 hold width and height, 40 the first buffer address and 88 the first buffer
    // size. Each must be rejected as InvalidLayout when set to int.MaxValue.
    foreach (var offset in new[] { 4, 8, 40, 88 })
    {
      // A fresh copy per offset keeps exactly one field out of range. At 40, the value fills the
      // low half of a 64-bit address, giving 2,147,483,647, far past mappedBytes.
      var malformed = header.ToArray();
      BinaryPrimitives.WriteInt32LittleEndian(malformed.AsSpan(offset), int.MaxValue);
      var rejected = false;
      try { RaceHubSnapshot.ReadHeader(malformed, mappedBytes); }
      catch (RaceHubFailure failure) { rejected = failure.Reason == RaceHubFailureReason.InvalidLayout; }
      check(rejected, "RaceHub screen dimensions and every mapped buffer interval are bounded before publication");
    }
  }

  /// <summary>
  /// Builds the header parsed by the snapshot and by ReadHeader: 800 × 480 at offsets 4 and 8, then
  /// six 64-bit buffer addresses from offset 40 and their 32-bit sizes from offset 88.
  /// </summary>
  private static byte[] Header()
  {
    var bytes = new byte[RaceHubSnapshot.HeaderBytes];
    void Int(int offset, int value) => BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(offset), value);
    Int(4, 800);
    Int(8, 480);
    Int(12, 15);
    Int(16, 6);
    Int(20, 2);
    bytes[32] = 1;
    long address = RaceHubSnapshot.HeaderBytes;
    for (int index = 0; index < 6; index++)
    {
      // Indices 0–1 are 800 × 480 × 4 = 1,536,000-byte screen buffers, 2–3 hold 60 LED bytes and
      // 4–5 hold 24 rev bytes.
      var size = index < 2 ? 1536000 : index < 4 ? 60 : 24;
      BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(40 + (index * 8)), address);
      Int(88 + (index * 4), size);
      // Buffers are packed back to back, so buffer 2 starts at HeaderBytes + 3,072,000 and the
      // last one ends exactly at mappedBytes.
      address += size;
    }
    return bytes;
  }
}
