/*
 * Converts a little-endian RGB565 frame to packed 24-bit BGR and encodes it through COM imaging
 * objects, calling their methods by raw vtable slot, then returns the encoded bytes. Encode
 * validates the size and expands the pixels. It then initialises COM and creates a factory, a
 * memory stream, an encoder and a frame in that order, writes and commits the frame, and copies
 * the stream out. The finally block releases whatever was created and balances COM initialisation.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Zalsalio.Screens;

internal static class ScreenJpegEncoder
{
  internal static byte[] Encode(byte[] rgb565, int width, int height)
  {
    if (!OperatingSystem.IsWindows()) throw new ScreenFailure("MagicDash screens require Windows.");
    // Width and height must each be 1–1920, with exactly two bytes per pixel (computed as long)
    // and at most 2 MiB. So 800 × 480 (768,000 bytes) passes, while 1920 × 1920 (7,372,800 bytes)
    // is rejected.
    if (width is < 1 or > 1920 || height is < 1 or > 1920 ||
        ((long)width * height * 2) != rgb565.Length || rgb565.Length > 2 * 1024 * 1024)
      throw new ScreenFailure("The screen image has an unsupported size.");
    var bgr = new byte[width * height * 3];
    for (var offset = 0; offset < rgb565.Length; offset += 2)
    {
      var value = BinaryPrimitives.ReadUInt16LittleEndian(rgb565.AsSpan(offset));
      var output = (offset / 2) * 3;
      // Each channel is widened by repeating its top bits into the new low bits: 5-bit 31 gives
      // 248 | 7 = 255, 16 gives 132, and 6-bit 63 gives 255. Bytes are stored as blue, green, red.
      var red = value >> 11;
      var green = (value >> 5) & 0x3F;
      var blue = value & 0x1F;
      bgr[output] = (byte)((blue << 3) | (blue >> 2));
      bgr[output + 1] = (byte)((green << 2) | (green >> 4));
      bgr[output + 2] = (byte)((red << 3) | (red >> 2));
    }
    // Only a non-negative result is later balanced by CoUninitialize. One specific negative result
    // is tolerated, and any other negative result aborts through Check.
    var initialized = Native.CoInitializeEx(IntPtr.Zero, 0);
    if (initialized < 0 && initialized != unchecked((int)0x80010106)) Check(initialized);
    // All five pointers start at zero so the finally block releases only what was created,
    // whichever step fails.
    IntPtr factory = IntPtr.Zero, stream = IntPtr.Zero, encoder = IntPtr.Zero, frameObject = IntPtr.Zero, frameOptions = IntPtr.Zero;
    try
    {
      var encoderClass = new Guid("cacaf262-9370-4615-a13b-9f5539da4c0a");
      var factoryIid = new Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70");
      Check(Native.CoCreateInstance(ref encoderClass, IntPtr.Zero, 1, ref factoryIid, out factory));
      Check(Native.CreateStreamOnHGlobal(IntPtr.Zero, true, out stream));
      var jpegFormat = new Guid("19e4a5aa-5662-4fc5-a0c0-1758028e1057");
      // Each slot indexes the object's vtable and must match its delegate's signature, including
      // the leading self pointer.
      Check(Method<CreateEncoder>(factory, 8).Invoke(factory, ref jpegFormat, IntPtr.Zero, out encoder));
      Check(Method<InitializeEncoder>(encoder, 3).Invoke(encoder, stream, 2));
      Check(Method<CreateFrame>(encoder, 10).Invoke(encoder, out frameObject, out frameOptions));
      Check(Method<InitializeFrame>(frameObject, 3).Invoke(frameObject, frameOptions));
      Check(Method<SetSize>(frameObject, 4).Invoke(frameObject, (uint)width, (uint)height));
      var pixelFormat = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc90c");
      var requested = pixelFormat;
      // SetFormat can return a different format through the ref argument. Because the pixels below
      // are written only in the requested layout, any change fails.
      Check(Method<SetFormat>(frameObject, 6).Invoke(frameObject, ref pixelFormat));
      if (pixelFormat != requested)
        throw new ScreenFailure("Windows could not prepare the screen image format. Restart RenroTia and try again.");
      // Stride is width × 3 because the BGR rows are packed with no padding.
      Check(Method<WritePixels>(frameObject, 10).Invoke(frameObject, (uint)height, (uint)(width * 3), (uint)bgr.Length, bgr));
      Check(Method<Commit>(frameObject, 12).Invoke(frameObject));
      Check(Method<Commit>(encoder, 11).Invoke(encoder));
      // The first Seek's resulting position is taken as the encoded length, which must be
      // 4–1,920,000 bytes. The second Seek repositions the stream before Read copies that many
      // bytes.
      Check(Method<Seek>(stream, 5).Invoke(stream, 0, 2, out var length));
      if (length is < 4 or > 1920 * 1000)
        throw new ScreenFailure("The compressed screen image exceeded its supported size.");
      Check(Method<Seek>(stream, 5).Invoke(stream, 0, 0, out _));
      var result = new byte[length];
      Check(Method<Read>(stream, 3).Invoke(stream, result, (uint)result.Length, out var read));
      if (read != result.Length) throw new ScreenFailure("Windows could not finish the screen image. Restart RenroTia and try again.");
      return result;
    }
    finally
    {
      // Released in reverse order of creation, before CoUninitialize.
      foreach (var native in new[] { frameOptions, frameObject, encoder, stream, factory })
        if (native != IntPtr.Zero) Marshal.Release(native);
      if (initialized >= 0) Native.CoUninitialize();
    }
  }

  /// <summary>
  /// Reads the vtable pointer from the object's first field, takes the entry at slot × pointer
  /// size, and wraps it as a T delegate.
  /// </summary>
  static T Method<T>(IntPtr instance, int slot) where T : Delegate =>
      Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), slot * IntPtr.Size));

  /// <summary>
  /// Any negative HRESULT becomes the same ScreenFailure; positive success codes pass.
  /// </summary>
  static void Check(int result) { if (result < 0) throw new ScreenFailure("Windows could not encode the screen image. Restart RenroTia and try again."); }

  private static class Native
  {
    [DllImport("ole32.dll")] internal static extern int CoInitializeEx(IntPtr reserved, uint apartment);
    [DllImport("ole32.dll")] internal static extern void CoUninitialize();
    [DllImport("ole32.dll")] internal static extern int CoCreateInstance(ref Guid classId, IntPtr outer, uint context, ref Guid interfaceId, out IntPtr instance);
    [DllImport("ole32.dll")] internal static extern int CreateStreamOnHGlobal(IntPtr memory, [MarshalAs(UnmanagedType.Bool)] bool deleteOnRelease, out IntPtr stream);
  }

  /// <summary>
  /// Each delegate mirrors a COM method as stdcall, with the interface pointer passed explicitly as
  /// self.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateEncoder(IntPtr self, ref Guid container, IntPtr vendor, out IntPtr encoder);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int InitializeEncoder(IntPtr self, IntPtr stream, uint cache);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateFrame(IntPtr self, out IntPtr frame, out IntPtr options);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int InitializeFrame(IntPtr self, IntPtr options);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetSize(IntPtr self, uint width, uint height);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SetFormat(IntPtr self, ref Guid format);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int WritePixels(IntPtr self, uint lines, uint stride, uint bytes, [In] byte[] pixels);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Commit(IntPtr self);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Read(IntPtr self, [Out] byte[] bytes, uint count, out uint read);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Seek(IntPtr self, long move, uint origin, out long position);
}
