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
    /// Identifies a wheel reported by a racing hub by its numeric device class, manufacturer and
    /// wheel type; a display is assumed absent unless set.
    /// </summary>
    internal sealed record RaceHubMatch(int DeviceClass, int Manufacturer, int WheelType, bool HasDisplay = false);
}
