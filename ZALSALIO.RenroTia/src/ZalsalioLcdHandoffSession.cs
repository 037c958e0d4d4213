/*
 * Moves one screen lease through acquire, hold and restore on each call to Tick, and records the
 * outcome as a Status. The first usable Tick takes exactly one matching target and remembers its
 * Enabled value and the lease. Later Ticks keep that target disabled, or keep a dashboard running
 * on it when the lease names a canvas. An invalid lease, a dead owner, changed lease fields or a
 * stale device all lead to Restore, which undoes that work.
 */
using System;
using System.Collections.Generic;

namespace ZALSALIO.RenroTia
{
  /// <summary>A screen that a lease can take over; the bridge's Target wraps a SimHub display device.</summary>
  internal interface IZalsalioLcdHandoffTarget
  {
    Guid DeviceInstanceId { get; }
    string ScreenId { get; }
    bool ParentEnabled { get; }
    bool IsCurrent { get; }
    bool Enabled { get; set; }
    bool Released { get; }
  }

  /// <summary>A screen that can show a published dashboard; StartDashboard returns the action that undoes it.</summary>
  internal interface IZalsalioDashboardRenderTarget
  {
    bool DashboardRendering { get; }
    Action StartDashboard(string canvasId, int rotation, bool mirrorHorizontal, bool mirrorVertical);
  }

  internal sealed class ZalsalioLcdHandoffSession
  {
    IZalsalioLcdHandoffTarget target;
    ZalsalioLcdHandoffLease active;
    /// <summary>
    /// Restore reapplies this value only while the parent device is still enabled.
    /// </summary>
    bool originalEnabled;
    /// <summary>
    /// Holding the undo action keeps the dashboard to one start and one revert per acquisition.
    /// </summary>
    Action restoreDashboard;
    internal ZalsalioLcdHandoffStatus Status { get; private set; } = new ZalsalioLcdHandoffStatus();

    internal void Tick(ZalsalioLcdHandoffLease lease, long now, bool ownerAlive, Func<IEnumerable<IZalsalioLcdHandoffTarget>> findTargets)
    {
      if (lease == null || !lease.IsValid(now) || !ownerAlive) { Restore(); return; }
      // A changed field means a different request for the held screen, so the old one is undone
      // and this Tick reports failure. Because active is now null, the next Tick acquires afresh.
      if (active != null && (active.LeaseId != lease.LeaseId || active.ScreenId != lease.ScreenId || active.DeviceInstanceId != lease.DeviceInstanceId || active.OwnerPid != lease.OwnerPid || active.OwnerCreationTime != lease.OwnerCreationTime || active.CanvasId != lease.CanvasId || active.Rotation != lease.Rotation || active.MirrorHorizontal != lease.MirrorHorizontal || active.MirrorVertical != lease.MirrorVertical)) { Restore(); SetStatus(lease, "failed", "Another screen connection was active. Try starting output again.", null); return; }
      if (target == null)
      {
        var instanceId = Guid.Parse(lease.DeviceInstanceId);
        // If zero or several targets match, nothing is acquired and the next Tick tries again.
        var matches = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(findTargets(), item => item.DeviceInstanceId == instanceId && item.ScreenId == lease.ScreenId && item.ParentEnabled && item.IsCurrent));
        if (matches.Length != 1) { SetStatus(lease, "failed", "The selected screen is not connected in SimHub. Check the wheel connection.", "screen-unavailable"); return; }
        target = matches[0]; originalEnabled = target.Enabled; active = lease;
      }
      if (!target.IsCurrent) { Restore(); SetStatus(lease, "failed", "The wheel connection changed. RenroTia will try to reconnect.", "screen-changed"); return; }
      if (lease.CanvasId != null)
      {
        if (!(target is IZalsalioDashboardRenderTarget render)) { Restore(); SetStatus(lease, "failed", "Update the RenroTia connector to render this dashboard in SimHub.", null); return; }
        // The phase is rendering once a display instance exists, and releasing until one appears.
        try { if (restoreDashboard == null) restoreDashboard = render.StartDashboard(lease.CanvasId, lease.Rotation, lease.MirrorHorizontal, lease.MirrorVertical); target.Enabled = true; SetStatus(lease, render.DashboardRendering ? "rendering" : "releasing", "", null); }
        catch (InvalidOperationException) { Restore(); SetStatus(lease, "failed", "The dashboard is not ready in SimHub. Save it in RenroTia and try again.", null); }
        return;
      }
      target.Enabled = false; SetStatus(lease, target.Released ? "released" : "releasing", "", null);
    }
    /// <summary>
    /// Target and active are set and cleared together, so the restored status always names the held
    /// lease. Enabled returns to true only if it was true and the parent is still enabled.
    /// </summary>
    internal void Restore() { if (target == null) return; restoreDashboard?.Invoke(); restoreDashboard = null; target.Enabled = originalEnabled && target.ParentEnabled; SetStatus(active, "restored", "", null); target = null; active = null; }
    void SetStatus(ZalsalioLcdHandoffLease lease, string phase, string message, string failureCode = null) { Status = new ZalsalioLcdHandoffStatus { LeaseId = lease.LeaseId, ScreenId = lease.ScreenId, Phase = phase, Message = message, FailureCode = failureCode }; }
  }
}
