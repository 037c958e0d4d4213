/*
 * Finds a RaceHub display through a named shared-memory map and drives it as a screen output.
 * Discover reads a snapshot from the map read-only and offers a candidate only when the display
 * size matches the asetek-racehub model. The candidate's opener reopens the map read-write and
 * hands it to a RaceHubProducer along with that snapshot. Frames arrive as little-endian RGB565
 * bytes and are widened to BGRA before the producer writes them.
 */
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using Zalsalio.DeviceNative;

namespace Zalsalio.Screens;

internal sealed class AsetekScreenOutput(RaceHubProducer producer, ScreenModel model, Action check) : IScreenOutput
{
	public bool Started { get; private set; }

	internal static IEnumerable<ScreenCandidate> Discover(ScreenModel[] models)
	{
		// SingleOrDefault throws if more than one model uses this protocol.
		ScreenModel model = models.SingleOrDefault(m => m.Match.Protocol == "asetek-racehub");
		// Named maps exist only on Windows, so no RaceHub screen is found elsewhere.
		if (model is null || !OperatingSystem.IsWindows())
			return [];
		try
		{
			using MemoryMappedFile file = MemoryMappedFile.OpenExisting(RaceHubSnapshot.MapName, MemoryMappedFileRights.Read);
			using MemoryMappedViewAccessor accessor = file.CreateViewAccessor(0L, 0L, MemoryMappedFileAccess.Read);
			RaceHubSnapshot snapshot = RaceHubSnapshot.Read(accessor);
			// A snapshot without a display, or one whose size differs from the model, yields no
			// candidate.
			if (!snapshot.Identity.HasDisplay || snapshot.DisplayWidth != model.Width || snapshot.DisplayHeight != model.Height)
				return [];
			RaceHubIdentity identity = snapshot.Identity;
			return [new ScreenCandidate(ScreenModels.DeviceId($"asetek-racehub:{identity.DeviceClass}:{identity.Manufacturer}:{identity.WheelType}:display"), model, check => Open(model, snapshot, check))];
		}
		catch (FileNotFoundException)
		{
			// A missing map means no device is present, so it is not reported.
			return [];
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			Console.Error.WriteLine("RaceHub screen discovery: " + ex.GetType().Name);
			return [];
		}
	}

	private static AsetekScreenOutput Open(ScreenModel model, RaceHubSnapshot expected, Action check)
	{
		check();
		MemoryMappedFile file = MemoryMappedFile.OpenExisting(RaceHubSnapshot.MapName, MemoryMappedFileRights.ReadWrite);
		MemoryMappedViewAccessor accessor;
		// If the view cannot be created, the map is disposed before rethrowing. After this point
		// the producer owns both.
		try
		{
			accessor = file.CreateViewAccessor(0L, 0L, MemoryMappedFileAccess.ReadWrite);
		}
		catch
		{
			file.Dispose();
			throw;
		}
		RaceHubProducer producer = new(file, accessor, RaceHubComponent.Display, expected, "Local\\RenroTiaRaceHub");
		return new AsetekScreenOutput(producer, model, check);
	}

	public void Begin()
	{
		check();
		Started = true;
	}

	internal static byte[] EncodeBgra(byte[] pixels)
	{
		if (pixels.Length % 2 != 0)
			throw new ScreenFailure("The RaceHub screen image has an unsupported size.");
		// Each 2-byte RGB565 pixel becomes 4 bytes, so the output is twice the input length.
		byte[] bgra = new byte[pixels.Length * 2];
		for (int i = 0; i < pixels.Length; i += 2)
		{
			ushort pixel = BinaryPrimitives.ReadUInt16LittleEndian(pixels.AsSpan(i));
			int offset = i * 2;
			int red = pixel >> 11;
			int green = (pixel >> 5) & 0x3F;
			int blue = pixel & 0x1F;
			// Channels are widened by repeating their top bits into the low bits. Full 5-bit red
			// 31 gives 248 | 7 = 255, and 6-bit green 63 gives 252 | 3 = 255.
			bgra[offset] = (byte)((blue << 3) | (blue >> 2));
			bgra[offset + 1] = (byte)((green << 2) | (green >> 4));
			bgra[offset + 2] = (byte)((red << 3) | (red >> 2));
			bgra[offset + 3] = byte.MaxValue;
		}
		return bgra;
	}

	public void Frame(byte[] pixels)
	{
		check();
		ScreenModels.CheckFrame(model, pixels);
		producer.WriteDisplay(EncodeBgra(pixels));
	}

	public void Clear()
	{
		// Unlike Frame, this skips the check callback. It writes zeros sized like an encoded
		// frame.
		producer.WriteDisplay(new byte[model.FrameBytes * 2]);
	}

	public void Off()
	{
	}

	public void Dispose()
	{
		producer.Dispose();
	}
}
