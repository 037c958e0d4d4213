/*
 * Publishes LED or display frames into a shared-memory region whose 120-byte header describes two
 * alternating slots for each peripheral. RaceHubSnapshot parses and checks that header.
 * RaceHubProducer keeps the snapshot it was built with and refuses to write once a fresh read no
 * longer matches that layout. Each producer claims one component through a named lease mutex, and
 * it reads and writes the header only while holding a shared writer mutex. A frame goes into the
 * slot chosen by the next sequence number, and the sequence is stored last, after a memory
 * barrier.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;

namespace Zalsalio.DeviceNative;

public enum RaceHubComponent { Leds, Display }
public enum RaceHubFailureReason { Busy, InvalidLayout, Changed, Closed, Frame }
/// <summary>
/// Reason lets callers branch on the kind of failure while still catching it as an IOException.
/// </summary>
public sealed class RaceHubFailure : IOException
{
    public RaceHubFailure(RaceHubFailureReason reason, string message) : base(message) => Reason = reason;
    public RaceHubFailureReason Reason { get; }
}
public sealed class RaceHubProducer : IDisposable
{
    private readonly MemoryMappedFile map;
    private readonly MemoryMappedViewAccessor view;
    private readonly RaceHubSnapshot expected;
    private readonly RaceHubComponent component;
    /// <summary>
    /// Held for the producer's lifetime; its existence under its name is how the other component's
    /// producer detects this one.
    /// </summary>
    private Mutex? lease;
    private readonly string leaseName;
    private readonly string otherLeaseName;
    private readonly Mutex writer;
    /// <summary>
    /// Cleared by ReleaseHandles, so publishing after a failed or finished session fails with
    /// Closed.
    /// </summary>
    private bool owned;
    private bool disposed;
    /// <summary>
    /// Takes ownership of map and view, which are disposed on construction failure and on Dispose.
    /// A set Present flag with no lease for the other component means some other publisher holds
    /// the region, so construction fails with Busy.
    /// </summary>
    public RaceHubProducer(MemoryMappedFile map, MemoryMappedViewAccessor view, RaceHubComponent component, RaceHubSnapshot expected, string leaseScope = @"Local\RenroTiaRaceHub")
    {
        this.map = map; this.view = view; this.component = component; this.expected = expected;
        leaseName = leaseScope + "-" + component; otherLeaseName = leaseScope + "-" + (component == RaceHubComponent.Leds ? RaceHubComponent.Display : RaceHubComponent.Leds);
        writer = new Mutex(false, leaseScope + "-Writer");
        try
        {
            Locked(() =>
            {
                if (CheckedSnapshot().Present && !OtherActive()) throw new RaceHubFailure(RaceHubFailureReason.Busy, "Another application is publishing to RaceHub. Disable its output before starting RenroTia.");
                lease = new Mutex(false, leaseName, out bool createdNew);
                // An already existing mutex with this name means another session holds this
                // component.
                if (!createdNew) throw new RaceHubFailure(RaceHubFailureReason.Busy, "RaceHub output is already in use by another RenroTia session.");
                owned = true; view.Write(RaceHubSnapshot.PresentOffset, (byte)1);
            });
        }
        catch { ReleaseHandles(); throw; }
    }
    /// <summary>
    /// The sizes are the header's maximum counts at four bytes per entry: 15 × 4 = 60 and 6 × 4 =
    /// 24.
    /// </summary>
    public void WriteLeds(byte[] revRgba, byte[] flagRgba)
    {
        if (component != RaceHubComponent.Leds || revRgba.Length != 60 || flagRgba.Length != 24)
            throw new RaceHubFailure(RaceHubFailureReason.Frame, "RaceHub LED frame has an unsupported size or owner.");
        Publish((snapshot, target) =>
        {
            // Address indices 2 and 3 are the two rev slots and 4 and 5 the two flag slots; target
            // picks which one.
            view.WriteArray(snapshot.Addresses[2 + target], revRgba, 0, revRgba.Length);
            view.WriteArray(snapshot.Addresses[4 + target], flagRgba, 0, flagRgba.Length);
        });
    }
    public void WriteDisplay(byte[] bgra)
    {
        // Length must match the expected layout; for example 800×480 gives 1,536,000 bytes, the
        // largest size the header check allows.
        if (component != RaceHubComponent.Display || !expected.Identity.HasDisplay || bgra.Length != expected.DisplayWidth * expected.DisplayHeight * 4)
            throw new RaceHubFailure(RaceHubFailureReason.Frame, "RaceHub screen frame has an unsupported size or owner.");
        Publish((snapshot, target) => view.WriteArray(snapshot.Addresses[target], bgra, 0, bgra.Length));
    }
    private void Publish(Action<RaceHubSnapshot, int> update)
    {
        // Checked here to fail fast without waiting for the lock, and checked again inside it.
        if (disposed) throw new RaceHubFailure(RaceHubFailureReason.Closed, "RaceHub output closed. Enable it again.");
        Locked(() => PublishLocked(update));
    }
    private void PublishLocked(Action<RaceHubSnapshot, int> update)
    {
        if (disposed || !owned) throw new RaceHubFailure(RaceHubFailureReason.Closed, "RaceHub output closed. Enable it again.");
        var snapshot = CheckedSnapshot();
        // Example: Sequence 7 with Reading clear gives next 8, source slot 1 and target slot 0.
        // With Reading set, next is 9 and both are slot 1.
        uint next = snapshot.Sequence + (uint)(snapshot.Reading ? 2 : 1); int source = (int)(snapshot.Sequence % 2), target = (int)(next % 2);
        // When the slot changes, all three peripheral buffers are copied from the current slot, so
        // the parts this update leaves alone keep their last contents.
        if (source != target) for (int i = 0; i < 3; i++) { var old = new byte[snapshot.Sizes[i*2]]; view.ReadArray(snapshot.Addresses[i*2+source], old, 0, old.Length); view.WriteArray(snapshot.Addresses[i*2+target], old, 0, old.Length); }
        update(snapshot, target);
        // The barrier keeps the frame writes ahead of the Present and Sequence stores; the
        // sequence goes last because its parity selects the current slot.
        Thread.MemoryBarrier(); view.Write(RaceHubSnapshot.PresentOffset, (byte)1); view.Write(RaceHubSnapshot.SequenceOffset, next);
    }
    private RaceHubSnapshot CheckedSnapshot()
    {
        var current = RaceHubSnapshot.Read(view);
        // Identity, sizes or addresses differing from construction time means the wheel or its
        // layout changed under this producer.
        if (!expected.SameLayout(current)) throw new RaceHubFailure(RaceHubFailureReason.Changed, "The wheel or RaceHub memory layout changed. Reconnect the wheel and select its profile again.");
        return current;
    }
    private bool OtherActive()
    {
        // Only the existence of the other component's lease is tested, so the handle is closed at
        // once.
        if (!Mutex.TryOpenExisting(otherLeaseName, out var other)) return false;
        other.Dispose(); return true;
    }
    private void Locked(Action action)
    {
        bool taken = false;
        // An abandoned writer mutex is still acquired by this thread, so it counts as taken and is
        // released in finally.
        try { try { taken = writer.WaitOne(TimeSpan.FromMilliseconds(200)); } catch (AbandonedMutexException) { taken = true; }
            if (!taken) throw new RaceHubFailure(RaceHubFailureReason.Busy, "RaceHub output is busy. Stop the other output and try again.");
            action();
        } finally { if (taken) writer.ReleaseMutex(); }
    }
    public void Dispose()
    {
        if (disposed) return;
        // Writes zero frames to this component's slots, then leaves Present set only while the
        // other component still holds its lease. Handles are released and disposed is set even
        // when the lock times out, in which case the exception still propagates.
        try { Locked(() =>
        {
            if (!owned || !expected.SameLayout(RaceHubSnapshot.Read(view))) return;
            if (component == RaceHubComponent.Leds) PublishLocked((snapshot, target) => { view.WriteArray(snapshot.Addresses[2 + target], new byte[60], 0, 60); view.WriteArray(snapshot.Addresses[4 + target], new byte[24], 0, 24); });
            else PublishLocked((snapshot, target) => view.WriteArray(snapshot.Addresses[target], new byte[1536000], 0, 1536000));
            view.Write(RaceHubSnapshot.PresentOffset, OtherActive() ? (byte)1 : (byte)0);
        }); }
        finally { disposed = true; ReleaseHandles(); }
    }
    /// <summary>
    /// Clearing owned first makes any later PublishLocked fail with Closed.
    /// </summary>
    private void ReleaseHandles() { owned = false; lease?.Dispose(); writer.Dispose(); view.Dispose(); map.Dispose(); }
}
/// <summary>
/// Record value equality lets SameLayout compare device identity field by field.
/// </summary>
public sealed record RaceHubIdentity(int DeviceClass, int Manufacturer, int WheelType, bool HasDisplay);
/// <summary>
/// Addresses and Sizes hold six entries: display slots at 0 and 1, rev LED slots at 2 and 3, and
/// flag slots at 4 and 5.
/// </summary>
public sealed record RaceHubSnapshot(RaceHubIdentity Identity, int DisplayWidth, int DisplayHeight, int RevCount, int FlagCount, bool Reading, bool Present, uint Sequence, long[] Addresses, int[] Sizes)
{
    public const string MapName = @"Local\RaceHubXSimHub"; public const int HeaderBytes = 120; public const int PresentOffset = 112; public const int SequenceOffset = 116;
    public static RaceHubSnapshot Read(MemoryMappedViewAccessor view) { var header = new byte[HeaderBytes]; view.ReadArray(0, header, 0, header.Length); return ReadHeader(header, view.Capacity); }
    public static RaceHubSnapshot ReadHeader(byte[] bytes, long capacity)
    {
        if (bytes.Length != HeaderBytes || capacity < HeaderBytes) throw InvalidLayout();
        // Header fields are little-endian: counts at offsets 4 to 16, identity at 20 to 28, six
        // 64-bit addresses from offset 40 and six 32-bit sizes from offset 88.
        int Int(int offset) => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset, 4)); long Long(int index) => BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(40 + index * 8, 8)); int Peripheral(int index) => Int(88 + index * 4);
        var identity = new RaceHubIdentity(Int(20), Int(24), Int(28), bytes[32] == 1); int w = Int(4), h = Int(8), rev = Int(12), flag = Int(16);
        // Bytes 32, 36 and 112 are flags and must be 0 or 1. Width and height must be both zero or
        // both nonzero, and a device with a display needs a nonzero area.
        if (identity.DeviceClass is < 0 or > 2 || identity.Manufacturer is < 0 or > 2 || identity.WheelType is < 0 or > 1 || bytes[32] > 1 || bytes[36] > 1 || bytes[PresentOffset] > 1 || rev is < 1 or > 15 || flag is < 0 or > 6 ||
            flag % 2 != 0 || w < 0 || h < 0 || w > 1920 || h > 1920 || (long)w * h * 4 > 1_536_000 || (w == 0) != (h == 0) || identity.HasDisplay && w * h == 0) throw InvalidLayout();
        var addresses = Enumerable.Range(0, 6).Select(Long).ToArray(); var sizes = Enumerable.Range(0, 6).Select(Peripheral).ToArray();
        for (int i = 0; i < 6; i++) { int expected = i < 2 ? 1_536_000 : i < 4 ? 60 : 24; if (sizes[i] != expected || addresses[i] < HeaderBytes || addresses[i] > capacity - expected) throw InvalidLayout();
            // Pairwise interval test: regions at 200 with size 60 and at 240 with size 24 overlap
            // because 240 < 260 and 200 < 264.
            for (int j = 0; j < i; j++) if (addresses[i] < addresses[j] + sizes[j] && addresses[j] < addresses[i] + sizes[i]) throw InvalidLayout(); }
        return new RaceHubSnapshot(identity, w, h, rev, flag, bytes[36] == 1, bytes[PresentOffset] == 1, BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(SequenceOffset, 4)), addresses, sizes);
    }
    /// <summary>
    /// Reading, Present and Sequence change with every frame and are left out. The arrays are
    /// compared element by element, not by reference.
    /// </summary>
    public bool SameLayout(RaceHubSnapshot other) => Identity == other.Identity && DisplayWidth == other.DisplayWidth && DisplayHeight == other.DisplayHeight && RevCount == other.RevCount && FlagCount == other.FlagCount &&
        Addresses.SequenceEqual(other.Addresses) && Sizes.SequenceEqual(other.Sizes);
    private static RaceHubFailure InvalidLayout() => new(RaceHubFailureReason.InvalidLayout, "RaceHub shared memory layout is unsupported. Restart RaceHub and reconnect the wheel.");
}
