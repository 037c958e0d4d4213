// Stand-in for SimHub, the host program that loads the connector plugin: no registry serves it, so
// this library holds only the members the plugin calls, written from those calls. It is not SimHub.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Controls;
using System.Windows.Media;

namespace SimHub.Logging
{
    /// <summary>The host's log; the stand-in writes each entry to standard error.</summary>
    public static class Current
    {
        public static void Warn(object message) { Console.Error.WriteLine("WARN " + message); }
        public static void Error(object message) { Console.Error.WriteLine("ERROR " + message); }
    }
}

namespace SimHub.Plugins
{
    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    public interface IWPFSettings
    {
        Control GetWPFSettingsControl(PluginManager pluginManager);
    }

    public interface IWPFSettingsV2 : IWPFSettings
    {
        ImageSource PictureIcon { get; }
        string LeftMenuTitle { get; }
    }

    /// <summary>Holds the plugins the host has created; a plugin finds another one by its type.</summary>
    public class PluginManager
    {
        readonly List<object> plugins;
        public PluginManager(IEnumerable<object> plugins) { this.plugins = plugins.ToList(); }
        public T GetPlugin<T>() where T : class { return plugins.OfType<T>().FirstOrDefault(); }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginNameAttribute : Attribute { public PluginNameAttribute(string name) { Name = name; } public string Name { get; private set; } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAuthorAttribute : Attribute { public PluginAuthorAttribute(string author) { Author = author; } public string Author { get; private set; } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginDescriptionAttribute : Attribute { public PluginDescriptionAttribute(string description) { Description = description; } public string Description { get; private set; } }
}

namespace SimHub.Plugins.OutputPlugins.GraphicalDash
{
    public enum DashRenderMode { Default, Web }

    public class GraphicalDashPluginParameters
    {
        public DashRenderMode RenderMode { get; set; }
    }

    public class GraphicalDashSettings
    {
        public Dictionary<string, GraphicalDashPluginParameters> DashParameters { get; set; } = new Dictionary<string, GraphicalDashPluginParameters>();
    }

    public class GraphicalDashSettingsStore
    {
        public GraphicalDashSettings Settings { get; set; }
    }

    /// <summary>
    /// The host's dashboard plugin: its settings, one set per process, are read from and saved to
    /// PluginsData/GraphicalDash.json under the host's base directory.
    /// </summary>
    public class GraphicalDashPlugin
    {
        static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "GraphicalDash.json");
        static GraphicalDashSettingsStore store;

        public static GraphicalDashSettingsStore GetSettings()
        {
            return store ?? (store = new GraphicalDashSettingsStore
            {
                Settings = File.Exists(SettingsPath) ? new JavaScriptSerializer().Deserialize<GraphicalDashSettings>(File.ReadAllText(SettingsPath)) : new GraphicalDashSettings()
            });
        }

        public void SaveSettings()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, new JavaScriptSerializer().Serialize(GetSettings().Settings));
        }
    }
}

namespace SimHub.Plugins.Devices
{
    public class DeviceDescriptor
    {
        public string Name { get; set; }
    }

    /// <summary>One part of a connected device, such as its screen; belongs to a composite root.</summary>
    public class DeviceInstance
    {
        public Guid InstanceId { get; } = Guid.NewGuid();
        public CompositeDeviceInstance RootInstance { get; internal set; }
        public virtual bool Enabled { get; set; } = true;
        public bool IsConnected { get; set; }
    }

    /// <summary>A whole device as the host lists it: the root of its parts.</summary>
    public class CompositeDeviceInstance : DeviceInstance
    {
        readonly List<DeviceInstance> instances;

        public CompositeDeviceInstance(string name, params DeviceInstance[] parts)
        {
            MainDisplayName = name;
            DeviceDescriptor = new DeviceDescriptor { Name = name };
            RootInstance = this;
            instances = new[] { this }.Concat(parts).ToList();
            foreach (DeviceInstance part in parts) part.RootInstance = this;
        }

        public string MainDisplayName { get; set; }
        public DeviceDescriptor DeviceDescriptor { get; set; }
        public IEnumerable<DeviceInstance> GetInstances() { return instances; }
    }

    /// <summary>The host's device list: every instance of every device it holds.</summary>
    public class DevicesPlugin
    {
        public DevicesPlugin(params CompositeDeviceInstance[] devices) { Devices = devices.ToList(); }
        public IList<CompositeDeviceInstance> Devices { get; private set; }
        public IEnumerable<DeviceInstance> GetDevices() { return Devices.SelectMany(device => device.GetInstances()).ToArray(); }
    }
}

namespace SimHub.Plugins.OutputPlugins.GraphicalDash.BitmapDisplay
{
    public enum ScreenRotation { Rotate0, Rotate90, Rotate180, Rotate270 }

    /// <summary>The open display of a screen device; null in the settings while none is open.</summary>
    public class BitmapDisplayInstance
    {
        public string ConnectedId { get; set; }
        public int DisplayWidth { get; set; }
        public int DisplayHeight { get; set; }
    }

    public class DashboardReference
    {
        public string Dashboard { get; set; }
    }

    public class BitmapDisplaySettings
    {
        public BitmapDisplayInstance BitmapDisplayInstance { get; set; }
        public DashboardReference CurrentDashboard { get; } = new DashboardReference();
        public bool UseIdleDashboard { get; set; }
        public bool UseOverlayDashboard { get; set; }
        public bool SplitScreen { get; set; }
        public bool EnableDithering { get; set; }
        public bool ShowRotationSettings { get; set; } = true;
        public ScreenRotation ScreenRotation { get; set; }
    }

    public class VOCORESettings : BitmapDisplaySettings { }

    /// <summary>A screen device: shows the dashboard chosen by name with its settings.</summary>
    public class BitmapDisplayDevice<TSettings> : SimHub.Plugins.Devices.DeviceInstance where TSettings : BitmapDisplaySettings, new()
    {
        BitmapDisplayInstance closedDisplay;
        public TSettings Settings { get; } = new TSettings();

        /// <summary>Disabling the screen closes its open display; enabling it opens the same display again.</summary>
        public override bool Enabled
        {
            get { return base.Enabled; }
            set
            {
                if (base.Enabled && !value) { closedDisplay = Settings.BitmapDisplayInstance; Settings.BitmapDisplayInstance = null; }
                else if (!base.Enabled && value && closedDisplay != null) { Settings.BitmapDisplayInstance = closedDisplay; closedDisplay = null; }
                base.Enabled = value;
            }
        }

        public void SetDashboard(string dashboard) { Settings.CurrentDashboard.Dashboard = dashboard; }
    }
}
