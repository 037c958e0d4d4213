using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.IO.Ports;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using HidSharp;
using Zalsalio.DeviceNative;
using Microsoft.Win32;

namespace Zalsalio.WheelLeds
{
    /// <summary>
    /// Identifies a wheel exposed through a vendor API by manufacturer and product name; Indices
    /// holds integer indices used for that wheel.
    /// </summary>
    internal sealed record ApiMatch(string Manufacturer, string Product, int[] Indices);
}
