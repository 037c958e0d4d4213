/*
 * Connects SimHub display devices to a local RenroTia service: it sends a JSON snapshot of screens
 * and handoff statuses and receives screen leases in return. A 500 ms timer queues Tick onto the
 * WPF dispatcher, which wraps devices as Targets, describes them and ticks one
 * ZalsalioLcdHandoffSession per lease. A 1000 ms timer runs Poll on a pool thread, which posts the
 * latest snapshot and replaces the requested leases from the reply. The gate lock guards snapshot,
 * requested, sessions and stopped between the two threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Web.Script.Serialization;
using SimHub.Plugins;
using SimHub.Plugins.OutputPlugins.GraphicalDash;
using System.Text;
using System.Threading;
using System.Reflection;
using SimHub.Plugins.OutputPlugins.GraphicalDash.BitmapDisplay;
using System.Linq;
using System.IO;

namespace ZALSALIO.RenroTia
{
  internal sealed class ZalsalioSimHubDisplayBridge : IDisposable
  {
    readonly PluginManager manager;
    readonly string connectorId = Guid.NewGuid().ToString();
    readonly Dictionary<string, ScreenInfo> known = new Dictionary<string, ScreenInfo>();
    readonly Dictionary<string, ZalsalioLcdHandoffSession> sessions = new Dictionary<string, ZalsalioLcdHandoffSession>();
    readonly Timer uiTimer, pollTimer;
    readonly object gate = new object();
    string snapshot;
    /// <summary>
    /// These 0/1 flags, set with Interlocked.Exchange, stop a slow dispatcher or HTTP call from
    /// stacking a second Tick or Poll.
    /// </summary>
    int queued, polling;
    bool stopped;
    string lastError;
    ZalsalioLcdHandoffLease[] requested = Array.Empty<ZalsalioLcdHandoffLease>();
    internal ZalsalioSimHubDisplayBridge(PluginManager manager)
    {
      this.manager = manager;
      uiTimer = new Timer(delegate { QueueTick(); }, null, 0, 500);
      pollTimer = new Timer(delegate { Poll(); }, null, 0, 1000);
    }

    void QueueTick()
    {
      if (Interlocked.Exchange(ref queued, 1) != 0) return;
      var dispatcher = Application.Current?.Dispatcher;
      if (dispatcher == null || dispatcher.HasShutdownStarted) { Interlocked.Exchange(ref queued, 0); return; }
      // The stopped check drops ticks still queued after Dispose. The finally clears queued even
      // after a failure, so the next timer firing can queue again.
      dispatcher.BeginInvoke(new Action(() => { try { lock (gate) { if (!stopped) Tick(); } } catch (Exception exception) { LogFailure(exception); } finally { Interlocked.Exchange(ref queued, 0); } }));
    }

    void Tick()
    {
      var plugin = manager.GetPlugin<SimHub.Plugins.Devices.DevicesPlugin>(); if (plugin == null) return;
      // The root device's lease supplies a fallback screen id. Any DeviceInstanceId claimed by two
      // or more targets is dropped, so a lease never matches ambiguously: for example, two
      // components reporting one root id both disappear.
      var targets = plugin.GetDevices().Select(device => { known.TryGetValue(device.InstanceId.ToString(), out var cached); var matching = requested.FirstOrDefault(lease => lease.DeviceInstanceId == device.RootInstance.InstanceId.ToString()); return Target.Create(device, plugin, cached, matching?.ScreenId); }).Where(target => target != null).GroupBy(target => target.DeviceInstanceId).Where(group => group.Count() == 1).Select(group => group.Single()).ToArray();
      // Create reuses these descriptions, keyed by the component's own id, to keep the screen id
      // and size while the display is detached.
      foreach (var target in targets) known[target.ComponentId.ToString()] = target.Describe();
      var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
      foreach (var lease in requested) if (!sessions.ContainsKey(lease.LeaseId)) sessions.Add(lease.LeaseId, new ZalsalioLcdHandoffSession());
      // Sessions whose lease is no longer requested sort first (key 0) and receive a null lease,
      // so their screens are restored before new leases try to acquire.
      foreach (var item in sessions.ToArray().OrderBy(item => requested.Any(lease => lease.LeaseId == item.Key) ? 1 : 0)) { var lease = requested.FirstOrDefault(value => value.LeaseId == item.Key); item.Value.Tick(lease, now, lease != null && lease.IsValid(now) && OwnerAlive(lease), () => targets); }
      var screens = targets.Select(target => known[target.ComponentId.ToString()]).Take(32).ToArray();
      // Only finished sessions that are no longer requested are removed, and only enough to get
      // back to 64. Live sessions are kept, so the count can stay above 64.
      if (sessions.Count > 64) foreach (var key in sessions.Where(item => requested.All(lease => lease.LeaseId != item.Key) && (item.Value.Status.Phase == "restored" || item.Value.Status.Phase == "failed" || item.Value.Status.Phase == "idle")).Select(item => item.Key).Take(sessions.Count - 64).ToArray()) sessions.Remove(key);
      // Statuses without a LeaseId come from sessions that never set one, so they are omitted.
      snapshot = new JavaScriptSerializer().Serialize(new { protocolVersion = 1, connectorId, screens, handoffStatuses = sessions.Values.Select(value => value.Status).Where(status => status.LeaseId != null).Select(status => new { leaseId = status.LeaseId, screenId = status.ScreenId, phase = status.Phase, message = status.Message, failureCode = status.FailureCode }).ToArray() });
    }

    void Poll()
    {
      if (Interlocked.Exchange(ref polling, 1) != 0) return;
      try
      {
        string payload; lock (gate) { if (stopped || snapshot == null) return; payload = snapshot; }
        var file = Path.Combine(ZalsalioProductIdentity.PluginDataDirectory, "binding.txt"); if (!File.Exists(file)) return;
        // Poll sends nothing unless the token is exactly 64 lowercase hex characters.
        var token = File.ReadAllText(file).Trim(); if (!Regex.IsMatch(token, "\\A[a-f0-9]{64}\\z")) return;
        using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, ZalsalioProductIdentity.BridgeOrigin + "/zalsalio-renrotia/v1/connector/displays")) { request.Headers.Add("x-zalsalio-connector-token", token); request.Content = new System.Net.Http.StringContent(payload, Encoding.UTF8, "application/json"); using (var response = ZalsalioVerifiedHostClient.SendAsync(request, 65536).GetAwaiter().GetResult()) {
        if (!response.IsSuccessStatusCode) return;
        var reply = new JavaScriptSerializer { MaxJsonLength = 65536 }.Deserialize<Reply>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        var replyNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The reply is rejected whole in any of these cases: more than 32 leases, a null or
        // already expired lease, or a repeated lease id or screen id. The throw reaches
        // LogFailure, and requested keeps its old value.
        if (reply == null || reply.protocolVersion != 1 || reply.leases == null || reply.leases.Length > 32 || reply.leases.Any(lease => lease == null || !lease.IsValid(replyNow)) || reply.leases.Select(lease => lease.LeaseId).Distinct().Count() != reply.leases.Length || reply.leases.Select(lease => lease.ScreenId).Distinct().Count() != reply.leases.Length) throw new InvalidDataException("The screen handoff response is invalid.");
        lock (gate) if (!stopped) requested = reply.leases;
        // Clearing this lets the next failure be logged even if it repeats an earlier message.
        lastError = null;
        } }
      } catch (Exception exception) { LogFailure(exception); }
      finally { Interlocked.Exchange(ref polling, 0); }
    }
    sealed class Reply { public int protocolVersion { get; set; } public ZalsalioLcdHandoffLease[] leases { get; set; } }
    void LogFailure(Exception exception) { if (lastError == exception.Message) return; lastError = exception.Message; SimHub.Logging.Current.Warn("RenroTia screen coordination could not finish: " + exception.Message); }
    /// <summary>
    /// Comparing the process start time, as FILETIME UTC text, with OwnerCreationTime catches a
    /// reused pid. The owner must also be in this process's Windows session. A missing or
    /// inaccessible process counts as dead.
    /// </summary>
    static bool OwnerAlive(ZalsalioLcdHandoffLease lease) { try { using (var process = Process.GetProcessById(lease.OwnerPid)) using (var current = Process.GetCurrentProcess()) return !process.HasExited && process.SessionId == current.SessionId && process.StartTime.ToUniversalTime().ToFileTimeUtc().ToString(System.Globalization.CultureInfo.InvariantCulture) == lease.OwnerCreationTime; } catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; } catch (System.ComponentModel.Win32Exception) { return false; } }
    /// <summary>
    /// Each session is restored separately, so one failure does not skip the rest.
    /// </summary>
    public void Dispose() { uiTimer.Dispose(); pollTimer.Dispose(); lock (gate) { stopped = true; foreach (var session in sessions.Values) try { session.Restore(); } catch (Exception exception) { LogFailure(exception); } } }
    /// <summary>
    /// Describe never sets dashboardRendering or dashboardMirroring, so both are sent with their
    /// default of true.
    /// </summary>
    sealed class ScreenInfo { public string screenId { get; set; } public string deviceInstanceId { get; set; } public string screenComponentId { get; set; } public string name { get; set; } public int width { get; set; } public int height { get; set; } = 480; public int defaultRotation { get; set; } public bool connected { get; set; } public bool dashboardRendering { get; set; } = true; public bool dashboardMirroring { get; set; } = true; }
    sealed class Target : IZalsalioLcdHandoffTarget, IZalsalioDashboardRenderTarget
    {
      readonly SimHub.Plugins.Devices.DeviceInstance device; readonly BitmapDisplaySettings settings; readonly SimHub.Plugins.Devices.DevicesPlugin plugin; readonly Action<string> setDashboard; readonly string screenId; readonly bool usbIdentity; readonly ScreenInfo cached;
      Target(SimHub.Plugins.Devices.DeviceInstance device, BitmapDisplaySettings settings, SimHub.Plugins.Devices.DevicesPlugin plugin, Action<string> setDashboard, string screenId, bool usbIdentity, ScreenInfo cached) { this.device = device; this.settings = settings; this.plugin = plugin; this.setDashboard = setDashboard; this.screenId = screenId; this.usbIdentity = usbIdentity; this.cached = cached; }
      internal static Target Create(SimHub.Plugins.Devices.DeviceInstance device, SimHub.Plugins.Devices.DevicesPlugin plugin, ScreenInfo cached, string fallback)
      {
        // Devices that lack a closed BitmapDisplayDevice<T> base are not screens and yield null.
        var type = device.GetType(); while (type != null && !(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(BitmapDisplayDevice<>))) type = type.BaseType;
        if (type == null) return null;
        var settings = type.GetProperty("Settings")?.GetValue(device) as BitmapDisplaySettings;
        var method = type.GetMethod("SetDashboard", new[] { typeof(string) });
        if (settings == null || method == null) return null;
        var display = settings.BitmapDisplayInstance;
        var selected = display?.ConnectedId;
        // The live connected id wins; while detached, the cached or lease screen id keeps the
        // identity stable.
        string key = selected ?? cached?.screenId ?? fallback;
        // Two things make a VoCore screen high resolution: a key of eight dash-separated hex
        // bytes, and a size of 800 or 854 by 480 (or no display at all). For example, 480x800
        // gives high 800 and low 480, which matches. A detached VoCore without such a key is
        // skipped.
        var highResolution = Math.Max(display?.DisplayWidth ?? 0, display?.DisplayHeight ?? 0); var lowResolution = Math.Min(display?.DisplayWidth ?? 0, display?.DisplayHeight ?? 0); bool highResolutionVoCore = settings is VOCORESettings && key != null && Regex.IsMatch(key.ToUpperInvariant(), "\\A[0-9A-F]{2}(?:-[0-9A-F]{2}){7}\\z") && ((highResolution == 800 || highResolution == 854) && lowResolution == 480 || display == null); if (settings is VOCORESettings && display == null && !highResolutionVoCore) return null;
        // High-resolution VoCore screens use the uppercased key and report the root device id, so
        // a lease survives reconnects. All other screens are tied to this device instance.
        return new Target(device, settings, plugin, (Action<string>)Delegate.CreateDelegate(typeof(Action<string>), device, method), highResolutionVoCore ? key.ToUpperInvariant() : "simhub-" + device.InstanceId.ToString(), highResolutionVoCore, cached);
      }
      internal Guid ComponentId => device.InstanceId; public Guid DeviceInstanceId => usbIdentity ? device.RootInstance.InstanceId : device.InstanceId; public string ScreenId => screenId; public bool ParentEnabled => device.RootInstance.Enabled;
      public bool Enabled { get => device.Enabled; set => device.Enabled = value; }
      /// <summary>
      /// IsCurrent compares by reference, so a recreated device object makes a held target stale.
      /// </summary>
      public bool Released => settings.BitmapDisplayInstance == null; public bool IsCurrent => plugin.GetDevices().Any(candidate => candidate == device); public bool DashboardRendering => settings.BitmapDisplayInstance != null;
      internal ScreenInfo Describe()
      {
        var display = settings.BitmapDisplayInstance;
        var name = device.RootInstance.MainDisplayName ?? device.RootInstance.DeviceDescriptor?.Name ?? "SimHub screen";
        if (string.IsNullOrWhiteSpace(name)) name = "SimHub screen";
        // Width is the longer side and height the shorter, falling back to cached values while
        // detached. A screen also counts as connected through an enabled, connected, non-composite
        // sibling.
        return new ScreenInfo {
          screenId = ScreenId, deviceInstanceId = DeviceInstanceId.ToString(), screenComponentId = ComponentId.ToString(), name = name.Substring(0, Math.Min(128, name.Length)),
          width = display != null ? Math.Max(display.DisplayWidth, display.DisplayHeight) : cached?.width ?? 0, height = display != null ? Math.Min(display.DisplayWidth, display.DisplayHeight) : cached?.height ?? 0,
          defaultRotation = name.StartsWith("GSI Hyper P1", StringComparison.Ordinal) ? 180 : 0,
          connected = ParentEnabled && (device.IsConnected || display != null || device.RootInstance.GetInstances().Any(sibling => sibling != device && !(sibling is SimHub.Plugins.Devices.CompositeDeviceInstance) && sibling.Enabled && sibling.IsConnected))
        };
      }
      public Action StartDashboard(string canvasId, int rotation, bool mirrorHorizontal, bool mirrorVertical)
      {
        // Every setting about to change is captured first, so the failure path and the returned
        // undo can both restore it.
        var selected = ZalsalioDashboardWrapperPublisher.SelectScreenDashboard(canvasId, mirrorHorizontal, mirrorVertical); var original = settings.CurrentDashboard.Dashboard; var originalIdle = settings.UseIdleDashboard; var originalRotation = settings.ScreenRotation; var originalDithering = settings.EnableDithering; var originalSplitScreen = settings.SplitScreen; var originalOverlay = settings.UseOverlayDashboard;
        Action restoreSettings = () => { settings.ScreenRotation = originalRotation; settings.UseIdleDashboard = originalIdle; settings.EnableDithering = originalDithering; settings.SplitScreen = originalSplitScreen; settings.UseOverlayDashboard = originalOverlay; };
        try
        {
          // Any rotation other than 180 maps to none, and it is applied only where settings expose
          // rotation.
          if (settings.ShowRotationSettings) settings.ScreenRotation = rotation == 180 ? ScreenRotation.Rotate180 : ScreenRotation.Rotate0;
          settings.UseIdleDashboard = false; settings.EnableDithering = true; if (mirrorHorizontal || mirrorVertical) { settings.SplitScreen = false; settings.UseOverlayDashboard = false; }
          setDashboard(selected);
        }
        catch { restoreSettings(); if (settings.CurrentDashboard.Dashboard == selected) setDashboard(original); throw; }
        // The undo acts only if the selected dashboard is still current; if another one was picked
        // meanwhile, neither the dashboard nor the settings are touched.
        return () => { if (settings.CurrentDashboard.Dashboard != selected) return; try { setDashboard(original); } finally { restoreSettings(); } };
      }
    }
  }
}
