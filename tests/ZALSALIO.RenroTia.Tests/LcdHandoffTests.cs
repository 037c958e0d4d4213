/*
 * Tests LCD handoff leases and ZalsalioLcdHandoffSession, which takes over a SimHub screen for a
 * lease and then gives it back. Each test publishes canvas "main" and sets up a disabled 800 x 480
 * screen showing "Own" with split screen on, inside a "Wheel" device held by a DevicesPlugin. The
 * bridge's own target for that screen is made by reflection. Tick is called again and again with a
 * lease (or null), the time, a flag and a source of targets. Status then reports Phase,
 * FailureCode and Message.
 */
using System;
using System.Reflection;
using SimHub.Plugins.Devices;
using SimHub.Plugins.OutputPlugins.GraphicalDash.BitmapDisplay;
using Xunit;
using static ZALSALIO.RenroTia.Tests.Documents;

namespace ZALSALIO.RenroTia.Tests
{
    public sealed class LcdHandoffTests : IDisposable
    {
        const string UsbScreen = "0A-1B-2C-3D-4E-5F-60-71";
        readonly long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        /// <summary>
        /// The screen starts disabled, so the tests can see the handoff enable it and the restore
        /// disable it again.
        /// </summary>
        readonly BitmapDisplayDevice<BitmapDisplaySettings> screen = new BitmapDisplayDevice<BitmapDisplaySettings> { Enabled = false };
        readonly CompositeDeviceInstance wheel;
        readonly DevicesPlugin devices;
        readonly IZalsalioLcdHandoffTarget target;

        public LcdHandoffTests()
        {
            Clean();
            Assert.Null(ZalsalioDashboardWrapperPublisher.Publish(Document(Canvas("main"))));
            screen.Settings.BitmapDisplayInstance = new BitmapDisplayInstance { DisplayWidth = 800, DisplayHeight = 480 };
            screen.Settings.SplitScreen = true;
            screen.SetDashboard("Own");
            wheel = new CompositeDeviceInstance("Wheel", screen);
            devices = new DevicesPlugin(wheel);
            // Made last, because Create takes the DevicesPlugin as well as the device.
            target = Target(screen);
        }

        public void Dispose() { Clean(); }

        /// <summary>The bridge's own target for a SimHub device, as its dispatcher tick makes it.</summary>
        IZalsalioLcdHandoffTarget Target(DeviceInstance device)
        {
            // Target is a non-public nested type, and its static Create is reached through
            // reflection.
            MethodInfo create = typeof(ZalsalioSimHubDisplayBridge).GetNestedType("Target", BindingFlags.NonPublic).GetMethod("Create", BindingFlags.Static | BindingFlags.NonPublic);
            return (IZalsalioLcdHandoffTarget)create.Invoke(null, new object[] { device, devices, null, null });
        }

        ZalsalioLcdHandoffLease Lease(string canvasId, string screenId = null, Guid? device = null)
        {
            // By default the lease names this screen: the screen id is "simhub-" plus its instance
            // id, the device id is the same id, and it expires 30 seconds after `now`.
            return new ZalsalioLcdHandoffLease
            {
                Version = 1, LeaseId = Guid.NewGuid().ToString(), ScreenId = screenId ?? "simhub-" + screen.InstanceId, DeviceInstanceId = (device ?? screen.InstanceId).ToString(),
                OwnerPid = 42, OwnerCreationTime = "133000000000000000", ExpiresAtUnixMs = now + 30000, CanvasId = canvasId
            };
        }

        [Fact]
        public void LeaseRules()
        {
            // Builds a lease for the USB screen id with a random device id, applies one change and
            // checks it at `now`.
            Func<Action<ZalsalioLcdHandoffLease>, bool> valid = change => { var lease = Lease("main", UsbScreen, Guid.NewGuid()); change(lease); return lease.IsValid(now); };
            Assert.True(valid(lease => { }));
            // A "simhub-" screen id is accepted when its Guid equals the device id, and so are
            // rotation 180 and an expiry 60000 ms ahead.
            Assert.True(valid(lease => { lease.ScreenId = "simhub-" + lease.DeviceInstanceId; lease.Rotation = 180; lease.ExpiresAtUnixMs = now + 60000; }));
            Assert.True(valid(lease => lease.CanvasId = null));
            // Refused: version 2, a lease id or device id that is not a Guid, pid 0, a creation
            // time of "0" or one that is not a number, the USB id in lower case, and a "simhub-"
            // id for another Guid. Also refused: a "simhub-" screen with no canvas, rotation 90,
            // the id "Main", and an expiry equal to now or past now + 60000. Together these give
            // now < expiry <= now + 60000.
            Assert.All(new Action<ZalsalioLcdHandoffLease>[]
            {
                lease => lease.Version = 2,
                lease => lease.LeaseId = "lease",
                lease => lease.DeviceInstanceId = "device",
                lease => lease.OwnerPid = 0,
                lease => lease.OwnerCreationTime = "0",
                lease => lease.OwnerCreationTime = "soon",
                lease => lease.ScreenId = UsbScreen.ToLowerInvariant(),
                lease => lease.ScreenId = "simhub-" + Guid.NewGuid(),
                lease => { lease.ScreenId = "simhub-" + lease.DeviceInstanceId; lease.CanvasId = null; },
                lease => lease.Rotation = 90,
                lease => lease.CanvasId = "Main",
                lease => lease.ExpiresAtUnixMs = now,
                lease => lease.ExpiresAtUnixMs = now + 60001,
            }, change => Assert.False(valid(change)));
        }

        [Fact]
        public void ADashboardLeaseTakesTheOneCurrentEnabledScreenAndRestoresIt()
        {
            var session = new ZalsalioLcdHandoffSession();
            var lease = Lease("main");
            lease.Rotation = 180;
            lease.MirrorHorizontal = true;
            wheel.Enabled = false;
            // With the wheel disabled the takeover fails, while the screen's own disabled state
            // does not block it below; two targets at once also give screen-unavailable.
            session.Tick(lease, now, true, () => new[] { target });
            Assert.Equal("screen-unavailable", session.Status.FailureCode);
            wheel.Enabled = true;
            session.Tick(lease, now, true, () => new[] { target, target });
            Assert.Equal("screen-unavailable", session.Status.FailureCode);

            // MirrorHorizontal picks the [mirror-h] wrapper and rotation 180 maps to Rotate180.
            // Split screen is turned off and the screen is enabled.
            session.Tick(lease, now, true, () => new[] { target });
            Assert.Equal("rendering", session.Status.Phase);
            Assert.Equal("ZALSALIO RenroTia - main [mirror-h]", screen.Settings.CurrentDashboard.Dashboard);
            Assert.True(screen.Enabled);
            Assert.Equal(ScreenRotation.Rotate180, screen.Settings.ScreenRotation);
            Assert.False(screen.Settings.SplitScreen);

            // A null lease restores all four settings to their values from before the takeover.
            session.Tick(null, now, true, null);
            Assert.Equal("restored", session.Status.Phase);
            Assert.Equal("Own", screen.Settings.CurrentDashboard.Dashboard);
            Assert.False(screen.Enabled);
            Assert.Equal(ScreenRotation.Rotate0, screen.Settings.ScreenRotation);
            Assert.True(screen.Settings.SplitScreen);
        }

        [Fact]
        public void AConflictingLeaseAMissingDashboardOrAChangedScreenEndsTheHandoff()
        {
            var session = new ZalsalioLcdHandoffSession();
            var lease = Lease("main");
            session.Tick(lease, now, true, () => new[] { target });
            var conflicting = Lease("main");
            // Same lease id but a different rotation counts as a conflict, so the handoff ends and
            // "Own" returns.
            conflicting.LeaseId = lease.LeaseId;
            conflicting.Rotation = 180;
            session.Tick(conflicting, now, true, () => new[] { target });
            Assert.Equal("Another screen connection was active. Try starting output again.", session.Status.Message);
            Assert.Equal("Own", screen.Settings.CurrentDashboard.Dashboard);

            session = new ZalsalioLcdHandoffSession();
            // No wrapper is published for "absent", so the screen is never taken and stays
            // disabled.
            session.Tick(Lease("absent"), now, true, () => new[] { target });
            Assert.Equal("The dashboard is not ready in SimHub. Save it in RenroTia and try again.", session.Status.Message);
            Assert.Equal("Own", screen.Settings.CurrentDashboard.Dashboard);
            Assert.False(screen.Enabled);

            session = new ZalsalioLcdHandoffSession();
            lease = Lease("main");
            session.Tick(lease, now, true, () => new[] { target });
            // With the wheel gone from the device list, the same target no longer matches, so the
            // session reports screen-changed and restores.
            devices.Devices.Clear();
            session.Tick(lease, now, true, () => new[] { target });
            Assert.Equal("screen-changed", session.Status.FailureCode);
            Assert.Equal("Own", screen.Settings.CurrentDashboard.Dashboard);
        }

        [Fact]
        public void ALeaseWithoutACanvasDisablesTheScreenUntilItsDisplayIsReleased()
        {
            var vocore = new BitmapDisplayDevice<VOCORESettings>();
            // The display reports the USB id in lower case while the lease gives it in upper case,
            // and the lease's device id is the composite wheel's id.
            vocore.Settings.BitmapDisplayInstance = new BitmapDisplayInstance { ConnectedId = UsbScreen.ToLowerInvariant(), DisplayWidth = 480, DisplayHeight = 854 };
            var usbWheel = new CompositeDeviceInstance("USB wheel", vocore);
            devices.Devices.Add(usbWheel);
            var usbTarget = Target(vocore);
            var session = new ZalsalioLcdHandoffSession();
            var lease = Lease(null, UsbScreen, usbWheel.InstanceId);

            // Kept so the restore can be shown to bring back this same object.
            var display = vocore.Settings.BitmapDisplayInstance;
            // A lease with no canvas only releases the screen: disabling it through the Enabled
            // setter moves its open display aside, leaving null.
            session.Tick(lease, now, true, () => new[] { target, usbTarget });
            Assert.Equal("released", session.Status.Phase);
            Assert.False(vocore.Enabled);
            Assert.Null(vocore.Settings.BitmapDisplayInstance);

            // This Tick passes false and no target source. The session restores the screen, and
            // enabling it puts back the same display object.
            session.Tick(lease, now, false, null);
            Assert.Equal("restored", session.Status.Phase);
            Assert.True(vocore.Enabled);
            Assert.Same(display, vocore.Settings.BitmapDisplayInstance);
        }
    }
}
