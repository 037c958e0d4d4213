/*
 * Sets SimHub's graphical-dash render mode to Web for the main wrapper and for every marked
 * wrapper directory. Configure starts a timer that retries this on the UI dispatcher every five
 * seconds until it succeeds or six failures have been counted. PreferWebRenderer applies it once
 * on demand, and Stop disposes the timer and drops the plugin manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using SimHub.Logging;
using SimHub.Plugins;
using SimHub.Plugins.OutputPlugins.GraphicalDash;

namespace ZALSALIO.RenroTia
{
    internal static class ZalsalioDashboardRenderPreferences
    {
        private static PluginManager pluginManager;
        private static Timer delayedApply;
        private static int retryCount;

        internal static void Configure(PluginManager manager)
        {
            pluginManager = manager;
            retryCount = 0;
            // The first tick comes after 5000 ms, and retryCount rises only after a failed
            // TryApply. Five failures leave it at 5, and the sixth reaches 6 and disables the
            // timer; when Application.Current is null, nothing is queued or counted.
            delayedApply = new Timer(_ =>
            {
                Application.Current?.Dispatcher.BeginInvoke(
                    new Action(() => { if (TryApply() || Interlocked.Increment(ref retryCount) >= 6) delayedApply?.Change(Timeout.Infinite, Timeout.Infinite); }));
            }, null, 5000, 5000);
        }

        internal static void PreferWebRenderer()
        {
            TryApply();
        }

        private static bool TryApply()
        {
            try
            {
            GraphicalDashPlugin plugin = pluginManager == null ? null : pluginManager.GetPlugin<GraphicalDashPlugin>();
            var dashParameters = plugin == null ? null : GraphicalDashPlugin.GetSettings()?.Settings?.DashParameters;
            // Returning false while the settings or the DashTemplates folder are missing keeps the
            // retry timer running.
            if (dashParameters == null) return false;
            string templateDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DashTemplates");
            if (!Directory.Exists(templateDirectory)) return false;
            string mainWrapperFile = Path.Combine(templateDirectory, ZalsalioProductIdentity.ProductName, ZalsalioProductIdentity.ProductName + ".djson");
            // Only prefixed directories that contain the marker file count, and the main wrapper
            // is put first when its .djson exists.
            IEnumerable<string> managedWrappers = Directory.GetDirectories(templateDirectory, ZalsalioProductIdentity.WrapperDirectoryPrefix + "*")
                .Where(
                    directory => File.Exists(Path.Combine(directory, ".zalsalio-managed-wrapper")))
                .Select(Path.GetFileName);
            if (File.Exists(mainWrapperFile))
            {
                managedWrappers = new[] { ZalsalioProductIdentity.ProductName }.Concat(managedWrappers);
            }

            bool changed = false;
            foreach (string wrapperName in managedWrappers)
            {
                GraphicalDashPluginParameters parameters;
                // A missing or null entry gets default parameters so its render mode can be set.
                if (!dashParameters.TryGetValue(wrapperName, out parameters) || parameters == null)
                {
                    parameters = new GraphicalDashPluginParameters();
                    dashParameters[wrapperName] = parameters;
                }
                if (parameters.RenderMode != DashRenderMode.Web)
                {
                    parameters.RenderMode = DashRenderMode.Web;
                    changed = true;
                }
            }
            // Saves only when some mode actually changed; true is returned even when no wrappers
            // were found, which ends the retries.
            if (changed) plugin.SaveSettings();
            return true;
            }
            catch (Exception exception)
            {
                // Exceptions are logged and reported as a failure, so the timer tries again.
                Current.Warn("ZALSALIO dashboard web renderer preference could not be applied: " + exception.Message);
                return false;
            }
        }

        internal static void Stop()
        {
            if (delayedApply != null) delayedApply.Dispose();
            delayedApply = null;
            pluginManager = null;
        }
    }
}
