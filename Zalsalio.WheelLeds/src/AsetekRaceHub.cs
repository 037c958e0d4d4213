/*
 * Drives wheel lights through a named shared memory map. Discovery reads a snapshot of the wheel
 * the hub reports. It then picks the first configured model whose identity and light counts match,
 * or builds one from the snapshot, and returns a candidate whose opener runs only when chosen.
 * Opening maps the view read-write, checks the snapshot against the chosen model again and wraps
 * both in a RaceHubProducer for the LED component. Each frame is split by AsetekRaceHubProtocol
 * into a rev buffer and a flag buffer before the producer writes it. Hub failures become
 * WheelFailure categories in the constructor, Write, Dispose and ReadHeader.
 */
using System.IO.MemoryMappedFiles;
using Zalsalio.DeviceNative;

namespace Zalsalio.WheelLeds;

/// <summary>
/// Holds the map, view and producer of one opened session; Write rejects frames once Dispose has
/// run.
/// </summary>
internal sealed class AsetekRaceHubOutput : IWheelOutput
{
    private readonly RaceHubProducer producer;
    private readonly BackendModel model;
    private bool disposed;

    /// <summary>
    /// Takes over map and view: on any failure both are disposed before the exception leaves. The
    /// snapshot is read afresh because the wheel may have changed since discovery chose the model.
    /// </summary>
    internal AsetekRaceHubOutput(
        MemoryMappedFile map,
        MemoryMappedViewAccessor view,
        BackendModel model,
        string leaseScope = "Local\\RenroTiaRaceHub")
    {
        this.model = model;
        try
        {
            var snapshot = RaceHubSnapshot.Read(view);
            if (!AsetekRaceHubProtocol.MatchesModel(model, snapshot))
            {
                throw new WheelFailure("selection", "The wheel connected to RaceHub changed. Select its matching wheel profile again.");
            }
            producer = new RaceHubProducer(map, view, RaceHubComponent.Leds, snapshot, leaseScope);
        }
        catch (RaceHubFailure error)
        {
            view.Dispose();
            map.Dispose();
            throw AsetekRaceHubProtocol.TranslateFailure(error);
        }
        catch
        {
            view.Dispose();
            map.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Checks a configured model only when its backend is asetek-racehub. Flag lights must be even
    /// because they are split into equal left and right halves. At most 15 rev and 6 flag lights
    /// fit the fixed buffers EncodeColors fills, so 12 revs and 6 flags require ChannelCount 18.
    /// </summary>
    internal static void ValidateModel(BackendModel model)
    {
        if (model.Backend != "asetek-racehub")
        {
            return;
        }
        if (model.RaceHub is not { DeviceClass: >= 0 and <= 2, Manufacturer: >= 0 and <= 2, WheelType: >= 0 and <= 1 }
            || model.RpmCount is < 1 or > 15
            || model.FlagCount is < 0 or > 6
            || model.FlagCount % 2 != 0
            || model.ChannelCount != model.RpmCount + model.FlagCount)
        {
            throw new WheelFailure("selection", "The RaceHub wheel model needs its wheel identity and supported rev and flag light counts.");
        }
    }

    public static IEnumerable<WheelCandidate> Discover(BackendModel[] models)
    {
        // Scans only on Windows and only when some model uses this backend, so other setups never
        // touch the map.
        if (!OperatingSystem.IsWindows() || !models.Any(model => model.Backend == "asetek-racehub"))
        {
            return [];
        }
        RaceHubSnapshot snapshot;
        try
        {
            // Discovery opens read-only and releases both handles before returning; the candidate
            // opens read-write later.
            using var map = MemoryMappedFile.OpenExisting(AsetekRaceHubProtocol.MapName, MemoryMappedFileRights.Read);
            using var view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            snapshot = RaceHubSnapshot.Read(view);
        }
        catch (FileNotFoundException)
        {
            // FileNotFoundException means no map of that name exists, so no wheel is reported and
            // nothing is logged; access and I/O errors are logged and also yield no wheel.
            return [];
        }
        catch (Exception error) when (error is UnauthorizedAccessException or IOException)
        {
            Console.Error.WriteLine("RaceHub discovery: " + error);
            return [];
        }
        // SelectModel always returns a model, so a readable snapshot yields exactly one candidate.
        var model = AsetekRaceHubProtocol.SelectModel(models, snapshot);
        return [new WheelCandidate(WheelModels.DeviceId(model, AsetekRaceHubProtocol.MapName), model, () => Open(model))];
    }

    private static AsetekRaceHubOutput Open(BackendModel model)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new WheelFailure("connection", "RaceHub wheel lighting requires Windows.");
        }
        var map = MemoryMappedFile.OpenExisting(AsetekRaceHubProtocol.MapName, MemoryMappedFileRights.ReadWrite);
        MemoryMappedViewAccessor view;
        try
        {
            view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
        }
        catch
        {
            // Only the map exists yet, so it alone is released; once the view exists the
            // constructor owns both.
            map.Dispose();
            throw;
        }
        return new AsetekRaceHubOutput(map, view, model, "Local\\RenroTiaRaceHub");
    }

    public void Write(byte[] pixels)
    {
        if (disposed)
        {
            throw new WheelFailure("connection", "The RaceHub lighting session closed. Enable it again.");
        }
        // Encoding runs before the producer call, so an exception from it leaves the producer
        // unwritten.
        var (rev, flag) = AsetekRaceHubProtocol.EncodeColors(model, pixels);
        try
        {
            producer.WriteLeds(rev, flag);
        }
        catch (RaceHubFailure error)
        {
            throw AsetekRaceHubProtocol.TranslateFailure(error);
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        // disposed is set in finally, so even a failed producer shutdown marks the session closed
        // and a second Dispose returns at once.
        try
        {
            producer.Dispose();
        }
        catch (RaceHubFailure error)
        {
            throw AsetekRaceHubProtocol.TranslateFailure(error);
        }
        finally
        {
            disposed = true;
        }
    }
}

internal static class AsetekRaceHubProtocol
{
    internal const string MapName = RaceHubSnapshot.MapName;
    internal const int HeaderBytes = RaceHubSnapshot.HeaderBytes;
    internal const int PresentOffset = RaceHubSnapshot.PresentOffset;
    internal const int SequenceOffset = RaceHubSnapshot.SequenceOffset;

    /// <summary>
    /// Same parsing as RaceHubSnapshot.ReadHeader, with hub failures rethrown as WheelFailure.
    /// </summary>
    internal static RaceHubSnapshot ReadHeader(byte[] bytes, long capacity)
    {
        try
        {
            return RaceHubSnapshot.ReadHeader(bytes, capacity);
        }
        catch (RaceHubFailure error)
        {
            throw TranslateFailure(error);
        }
    }

    /// <summary>
    /// Maps hub failure reasons onto the wheel failure categories. Frame errors count as protocol
    /// errors, and any unlisted reason falls back to connection.
    /// </summary>
    internal static WheelFailure TranslateFailure(RaceHubFailure error) =>
        new(error.Reason switch
        {
            RaceHubFailureReason.Busy => "busy",
            RaceHubFailureReason.Changed => "selection",
            RaceHubFailureReason.Closed => "connection",
            RaceHubFailureReason.InvalidLayout or RaceHubFailureReason.Frame => "protocol",
            _ => "connection"
        }, error.Message);

    /// <summary>
    /// A model matches only when every identity field, including HasDisplay, and both light counts
    /// equal the snapshot's. Any other backend, or a model without RaceHub data, never matches.
    /// </summary>
    internal static bool MatchesModel(BackendModel model, RaceHubSnapshot snapshot) =>
        model.Backend == "asetek-racehub"
        && model.RaceHub is { } match
        && match.DeviceClass == snapshot.Identity.DeviceClass
        && match.Manufacturer == snapshot.Identity.Manufacturer
        && match.WheelType == snapshot.Identity.WheelType
        && match.HasDisplay == snapshot.Identity.HasDisplay
        && model.RpmCount == snapshot.RevCount
        && model.FlagCount == snapshot.FlagCount;

    /// <summary>
    /// Builds a model when no configured one matches, laying channels out as left flags, revs, then
    /// right flags. With 12 revs and 6 flags, flags-left is 0..2, revs 3..14 and flags-right
    /// 15..17; with no flags only the revs group exists.
    /// </summary>
    internal static BackendModel SelectModel(BackendModel[] models, RaceHubSnapshot snapshot)
    {
        var known = models.FirstOrDefault(model => MatchesModel(model, snapshot));
        if (known is not null)
        {
            return known;
        }
        var halfFlags = snapshot.FlagCount / 2;
        var groups = new List<LedGroup>();
        if (halfFlags > 0)
        {
            groups.Add(new LedGroup("flags-left", "Reported left flags", "flag-left", Enumerable.Range(0, halfFlags).ToArray()));
        }
        groups.Add(new LedGroup("revs", "Reported rev lights", "rev", Enumerable.Range(halfFlags, snapshot.RevCount).ToArray()));
        if (halfFlags > 0)
        {
            groups.Add(new LedGroup(
                "flags-right",
                "Reported right flags",
                "flag-right",
                Enumerable.Range(halfFlags + snapshot.RevCount, halfFlags).ToArray()));
        }
        var identity = snapshot.Identity;
        // The digest joins every value MatchesModel compares, so snapshots that match the same
        // models produce the same digest for the generated id.
        var digest = $"{identity.DeviceClass}|{identity.Manufacturer}|{identity.WheelType}|{identity.HasDisplay}|{snapshot.RevCount}|{snapshot.FlagCount}";
        return new BackendModel(
            "racehub-reported-" + WheelModels.Hash(digest),
            $"RaceHub reported wheel, {snapshot.RevCount} rev / {snapshot.FlagCount} flag lights",
            "asetek-racehub",
            snapshot.RevCount + snapshot.FlagCount,
            groups.ToArray())
        {
            RaceHub = new RaceHubMatch(identity.DeviceClass, identity.Manufacturer, identity.WheelType, identity.HasDisplay),
            RpmCount = snapshot.RevCount,
            FlagCount = snapshot.FlagCount
        };
    }

    /// <summary>
    /// Buffers always have 15 rev and 6 flag slots of 4 bytes, holding RGB then 0xff, and unused
    /// slots stay zero. With 10 revs and 6 flags, halfFlags is 3. Channels 0..2 go to flag slots
    /// 0..2, channels 3..12 to rev slots 0..9, and channels 13..15 to flag slots 3..5 by
    /// subtracting RpmCount.
    /// </summary>
    internal static (byte[] Rev, byte[] Flag) EncodeColors(BackendModel model, byte[] pixels)
    {
        WheelModels.CheckFrame(model, pixels);
        var rev = new byte[15 * 4];
        var flag = new byte[6 * 4];
        var halfFlags = model.FlagCount / 2;
        for (var channel = 0; channel < model.ChannelCount; channel++)
        {
            var revChannel = channel >= halfFlags && channel < halfFlags + model.RpmCount;
            var slot = revChannel ? channel - halfFlags : channel < halfFlags ? channel : channel - model.RpmCount;
            var target = revChannel ? rev : flag;
            Array.Copy(pixels, channel * 3, target, slot * 4, 3);
            target[(slot * 4) + 3] = 0xff;
        }
        return (rev, flag);
    }
}
