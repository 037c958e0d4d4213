/*
 * Polls a loopback desktop bridge every five seconds with a token read from a binding file. When
 * the returned dashboard document differs from the last one published, the poll hands its
 * canonical JSON to the wrapper publisher and rebuilds the list of dashboard summaries. Init
 * creates the display bridge, the render-preference retry and the poll timer, and End disposes
 * them. The poll thread writes a status string and the summary array, and the settings page reads
 * them when it is built. Each poll ends by queueing a rebuild of that page on its UI thread if the
 * page is still alive, and any failed step leaves the previous dashboards in place.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SimHub.Logging;
using SimHub.Plugins;
using SimHub.Plugins.OutputPlugins.GraphicalDash;

namespace ZALSALIO.RenroTia
{
    [PluginDescription("Adds ZALSALIO RenroTia dashboards to SimHub. Telemetry and user data stay in the standalone app.")]
    [PluginAuthor("ZALSALIO")]
    [PluginName("ZALSALIO RenroTia Connector")]
    public sealed class ZalsalioConnectorPlugin : IPlugin, IWPFSettingsV2, IWPFSettings
    {
        /// <summary>
        /// When this file is absent, Poll only sets a status asking the user to connect; otherwise
        /// its trimmed contents are the request token.
        /// </summary>
        private static readonly string BindingPath = Path.Combine(
            ZalsalioProductIdentity.PluginDataDirectory, "binding.txt");

        /// <summary>
        /// Loaded once per process from an embedded PNG; it is null when the resource is missing,
        /// and the settings header then shows only the title.
        /// </summary>
        private static readonly ImageSource MenuIcon = LoadMenuIcon();
        private static ImageSource LoadMenuIcon()
        {
            using (var icon = typeof(ZalsalioConnectorPlugin).Assembly.GetManifestResourceStream(
                "ZALSALIO.RenroTia.Assets.renrotia-menu-icon.png"))
            {
                if (icon == null) return null;

                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the bitmap stays valid after
                // the using block closes the resource stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = icon;
                image.EndInit();
                // Freezing lets this shared static image be used from any thread, including each
                // settings view's dispatcher.
                image.Freeze();
                return image;
            }
        }
        private readonly object publicationSync = new object();
        private Timer pollTimer;
        private string lastDocument = string.Empty;
        private string status = "Waiting for ZALSALIO RenroTia";
        /// <summary>
        /// Replaced with a new array rather than mutated, so a reader holding the old array still
        /// sees a complete list.
        /// </summary>
        private DashboardSummary[] dashboards = new DashboardSummary[0];
        /// <summary>
        /// Held weakly so the plugin does not keep a closed settings page alive; only the most
        /// recently created page is refreshed.
        /// </summary>
        private WeakReference<UserControl> settingsView;
        /// <summary>
        /// 1 while a poll is running and 0 otherwise, switched atomically in Poll.
        /// </summary>
        private int polling;
        private ZalsalioSimHubDisplayBridge lcdHandoff;

        public PluginManager PluginManager { get; set; }
        public ImageSource PictureIcon { get { return MenuIcon; } }
        public string LeftMenuTitle { get { return ZalsalioProductIdentity.ProductName; } }

        /// <summary>
        /// Walks document.suite.canvases, skipping entries that are not objects or have a blank
        /// name, and returns an empty array when suite or canvases is absent or of the wrong shape.
        /// </summary>
        private static DashboardSummary[] ReadDashboards(IDictionary<string, object> document)
        {
            object suiteValue;
            object canvasesValue;
            IDictionary<string, object> suite =
                document != null && document.TryGetValue("suite", out suiteValue) ?
                suiteValue as IDictionary<string, object> :
                null;
            IEnumerable canvases =
                suite != null && suite.TryGetValue("canvases", out canvasesValue) ?
                canvasesValue as IEnumerable :
                null;
            if (canvases == null) return new DashboardSummary[0];

            List<DashboardSummary> summaries = new List<DashboardSummary>();
            foreach (object value in canvases)
            {
                IDictionary<string, object> canvas = value as IDictionary<string, object>;
                if (canvas == null) continue;
                object nameValue;
                string name = canvas.TryGetValue("name", out nameValue) ?
                    nameValue as string :
                    null;
                if (string.IsNullOrWhiteSpace(name)) continue;

                // A missing or non-boolean "enabled" value counts as enabled.
                bool enabled = true;
                object enabledValue;
                if (canvas.TryGetValue("enabled", out enabledValue) && enabledValue is bool)
                {
                    enabled = (bool)enabledValue;
                }

                IDictionary<string, object> referenceSize;
                object referenceSizeValue;
                referenceSize = canvas.TryGetValue("referenceSize", out referenceSizeValue) ?
                    referenceSizeValue as IDictionary<string, object> :
                    null;
                object width, height;
                // A referenceSize with width 1920 and height 1080 gives "1920 × 1080"; if either
                // key is missing the size stays empty, and the settings row then omits it.
                string size = referenceSize != null &&
                    referenceSize.TryGetValue("width", out width) &&
                    referenceSize.TryGetValue("height", out height) ?
                    Convert.ToString(width) + " × " + Convert.ToString(height) :
                    string.Empty;
                summaries.Add(new DashboardSummary { Name = name, Enabled = enabled, Size = size });
            }
            return summaries.ToArray();
        }

        public void Init(PluginManager pluginManager)
        {
            lcdHandoff = new ZalsalioSimHubDisplayBridge(pluginManager);
            ZalsalioDashboardRenderPreferences.Configure(pluginManager);
            // Due time 0 runs the first poll at once on a thread-pool thread, then every 5000 ms.
            pollTimer = new Timer(_ => Poll(), null, 0, 5000);
        }

        public void End(PluginManager pluginManager)
        {
            if (lcdHandoff != null) lcdHandoff.Dispose();
            lcdHandoff = null;
            if (pollTimer != null) pollTimer.Dispose();
            pollTimer = null;
            ZalsalioDashboardRenderPreferences.Stop();
        }

        private void Poll()
        {
            // Timer callbacks can overlap when a poll takes longer than five seconds; a callback
            // that finds the flag already set returns at once instead of polling concurrently.
            if (Interlocked.Exchange(ref polling, 1) != 0) return;

            try
            {
                if (!File.Exists(BindingPath))
                {
                    status = "Connect this SimHub installation in ZALSALIO RenroTia";
                    return;
                }

                string token = File.ReadAllText(BindingPath).Trim();
                // Exactly 64 lowercase hex characters; anything else throws into the catch below,
                // which logs a warning and resets the status.
                if (!Regex.IsMatch(token, "\\A[a-f0-9]{64}\\z"))
                {
                    throw new InvalidDataException("Connector binding is invalid.");
                }

                using (HttpRequestMessage request = new HttpRequestMessage(
                    HttpMethod.Get,
                    ZalsalioProductIdentity.BridgeOrigin + "/zalsalio-renrotia/v1/connector/state"))
                {
                    request.Headers.Add("x-zalsalio-connector-token", token);
                    using (HttpResponseMessage response =
                        ZalsalioVerifiedHostClient.SendAsync(request, ZalsalioConnectorDocument.MaximumResponseLength).GetAwaiter().GetResult())
                    {
                        // A non-success reply keeps the old dashboards and lastDocument, so the
                        // next poll retries in full.
                        if (!response.IsSuccessStatusCode)
                        {
                            status = "ZALSALIO RenroTia is not available";
                            return;
                        }

                        string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        IDictionary<string, object> document;
                        string documentJson = ZalsalioConnectorDocument.Read(body, out document);
                        // Read returns the document re-serialized, so an unchanged document
                        // compares equal and is not republished; lastDocument starts empty, so the
                        // first valid document is always published.
                        if (documentJson == lastDocument)
                        {
                            status = "Connected";
                            return;
                        }

                        // The lock keeps publishing and the updates to lastDocument and dashboards
                        // together as one step.
                        lock (publicationSync)
                        {
                            string wrapperStatus = ZalsalioDashboardWrapperPublisher.Publish(documentJson);
                            // A non-null result from Publish is a failure message shown as the
                            // status; lastDocument is left unchanged, so the same document is
                            // published again on the next poll.
                            if (wrapperStatus != null)
                            {
                                status = wrapperStatus;
                                return;
                            }
                            lastDocument = documentJson;
                            dashboards = ReadDashboards(document);
                            status = "Connected";
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                status = "Waiting for ZALSALIO RenroTia";
                Current.Warn("ZALSALIO connector could not refresh dashboards: " + exception.Message);
            }
            finally
            {
                // Clearing the flag in finally lets the next tick poll even after an early return
                // or an exception, and the refresh runs in every case so the page shows the latest
                // status.
                Interlocked.Exchange(ref polling, 0);
                RefreshSettingsView();
            }
        }

        private void RefreshSettingsView()
        {
            UserControl view;
            if (settingsView == null || !settingsView.TryGetTarget(out view)) return;
            // Poll runs off the UI thread, so the rebuild is queued on the view's dispatcher.
            view.Dispatcher.BeginInvoke(new Action(() =>
            {
                UserControl currentView;
                // By the time the queued action runs, the page may have been collected or replaced
                // by a newer GetWPFSettingsControl call; only the current page is rebuilt.
                if (settingsView == null || !settingsView.TryGetTarget(out currentView) ||
                    !ReferenceEquals(currentView, view))
                {
                    return;
                }
                view.Content = BuildSettingsContent();
            }));
        }

        /// <summary>
        /// Builds a fresh control tree from the current status and dashboards each time; nothing is
        /// updated in place.
        /// </summary>
        private Control BuildSettingsContent()
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(24) };
            StackPanel titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            if (MenuIcon != null)
            {
                titleRow.Children.Add(new Image
                {
                    Source = MenuIcon,
                    Width = 44,
                    Height = 44,
                    Margin = new Thickness(0, 0, 14, 0)
                });
            }
            titleRow.Children.Add(new TextBlock
            {
                Text = ZalsalioProductIdentity.ProductName,
                FontSize = 24,
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(titleRow);
            panel.Children.Add(new TextBlock
            {
                Text = "Manage dashboards in the ZALSALIO RenroTia desktop app.",
                Margin = new Thickness(0, 14, 0, 8)
            });
            panel.Children.Add(new TextBlock { Text = status, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 20) });
            panel.Children.Add(new TextBlock
            {
                Text = "Dashboards synced with SimHub",
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10)
            });
            // Copied to a local so the empty check and the loop see the same array even if Poll
            // swaps it meanwhile.
            DashboardSummary[] currentDashboards = dashboards;
            if (currentDashboards.Length == 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "No dashboards synced yet. Open ZALSALIO RenroTia to add or enable one."
                });
            }
            foreach (DashboardSummary dashboard in currentDashboards)
            {
                StackPanel row = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
                row.Children.Add(new TextBlock { Text = dashboard.Name, FontWeight = FontWeights.SemiBold });
                // An enabled dashboard sized "800 × 480" shows "Available · 800 × 480"; with an
                // empty size it shows only "Available".
                row.Children.Add(new TextBlock
                {
                    Text = (dashboard.Enabled ? "Available" : "Disabled in ZALSALIO RenroTia") +
                        (dashboard.Size.Length == 0 ? "" : " · " + dashboard.Size),
                    Opacity = 0.7
                });
                panel.Children.Add(row);
            }
            return new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
        }

        public Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            UserControl view = new UserControl { Content = BuildSettingsContent() };
            // Replaces any previous reference, so earlier pages stop receiving refreshes.
            settingsView = new WeakReference<UserControl>(view);
            return view;
        }

        private sealed class DashboardSummary
        {
            internal string Name;
            internal bool Enabled;
            internal string Size;
        }
    }
}
