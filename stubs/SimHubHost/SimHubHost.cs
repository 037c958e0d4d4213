// Example of the host's part, standing in for SimHub: loads a plugin assembly (by default the
// connector beside it), creates each IPlugin it holds, sets PluginManager, calls Init, shows each
// settings control in a window and calls End when the window closes. The host's own plugins are the
// stand-ins of stubs/SimHub, with one 800 x 480 screen. It needs WPF, so it runs on Windows only.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using SimHub.Plugins;
using SimHub.Plugins.Devices;
using SimHub.Plugins.OutputPlugins.GraphicalDash;
using SimHub.Plugins.OutputPlugins.GraphicalDash.BitmapDisplay;

namespace SimHubHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Assembly assembly = Assembly.LoadFrom(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZALSALIO.RenroTia.dll"));
            IPlugin[] plugins = assembly.GetTypes()
                .Where(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract)
                .Select(type => (IPlugin)Activator.CreateInstance(type))
                .ToArray();
            var screen = new BitmapDisplayDevice<BitmapDisplaySettings>();
            screen.Settings.BitmapDisplayInstance = new BitmapDisplayInstance { DisplayWidth = 800, DisplayHeight = 480 };
            var manager = new PluginManager(new object[] { new GraphicalDashPlugin(), new DevicesPlugin(new CompositeDeviceInstance("Wheel screen", screen)) }.Concat(plugins));

            var application = new Application();
            var tabs = new TabControl();
            foreach (IPlugin plugin in plugins)
            {
                plugin.PluginManager = manager;
                plugin.Init(manager);
                var settings = plugin as IWPFSettings;
                if (settings != null)
                {
                    tabs.Items.Add(new TabItem { Header = (plugin as IWPFSettingsV2)?.LeftMenuTitle ?? plugin.GetType().Name, Content = settings.GetWPFSettingsControl(manager) });
                }
            }
            var window = new Window { Title = "SimHub stand-in", Width = 640, Height = 480, Content = tabs };
            window.Closed += delegate { foreach (IPlugin plugin in plugins) plugin.End(manager); };
            application.Run(window);
        }
    }
}
