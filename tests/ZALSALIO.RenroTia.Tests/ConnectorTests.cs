/*
 * Tests the connector path against a ZalsalioDesktopApp that each test starts in a fresh temporary
 * folder. The path covers the verified host client fetching the state,
 * ZalsalioConnectorDocument.Read checking the response, the wrapper publisher writing folders, and
 * ZalsalioDashboardRenderPreferences switching managed wrappers to web rendering. Each app gets a
 * document with the single canvas "main", an empty lease list and a binding file holding this
 * test's token. Dispose closes the listener, because every instance binds the same fixed origin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SimHub.Plugins;
using SimHub.Plugins.OutputPlugins.GraphicalDash;
using ZALSALIO.RenroTia.Stubs;
using Xunit;
using static ZALSALIO.RenroTia.Tests.Documents;

namespace ZALSALIO.RenroTia.Tests
{
    public sealed class ConnectorTests : IDisposable
    {
        /// <summary>
        /// The Guid suffix gives each test instance its own folder, so files from another run
        /// cannot be read here.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "zalsalio-connector-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Two Guids in "N" format make 64 hex characters, the same shape the app writes when it
        /// creates a binding file itself.
        /// </summary>
        readonly string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        readonly ZalsalioDesktopApp desktopApp;

        public ConnectorTests()
        {
            // Removes wrapper folders left by an earlier test, so Wrappers() sees only what this
            // test publishes.
            Clean();
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "document.json"), Document(Canvas("main")));
            File.WriteAllText(Path.Combine(folder, "leases.json"), "[]");
            // The binding file must exist before the app is built; otherwise its constructor
            // writes a token of its own and every request sent with this token gets 401.
            File.WriteAllText(Path.Combine(folder, "binding.txt"), token);
            desktopApp = new ZalsalioDesktopApp(Path.Combine(folder, "document.json"), Path.Combine(folder, "leases.json"), Path.Combine(folder, "binding.txt"));
        }

        public void Dispose()
        {
            // Closing the listener frees the fixed origin for the next test's app, and the folder
            // can then be deleted with no request still reading it.
            desktopApp.Dispose();
            Directory.Delete(folder, true);
            Clean();
        }

        /// <summary>The plugin's poll request for the connector state.</summary>
        HttpResponseMessage GetState(string origin, int maximumResponseLength)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, origin + "/zalsalio-renrotia/v1/connector/state"))
            {
                request.Headers.Add("x-zalsalio-connector-token", token);
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException, so the tests below can assert the exact exception type.
                return ZalsalioVerifiedHostClient.SendAsync(request, maximumResponseLength).GetAwaiter().GetResult();
            }
        }

        [Fact]
        public async Task AStateDocumentIsFetchedAndPublished()
        {
            using (HttpResponseMessage response = GetState(ZalsalioProductIdentity.BridgeOrigin, ZalsalioConnectorDocument.MaximumResponseLength))
            {
                Assert.True(response.IsSuccessStatusCode);
                IDictionary<string, object> value;
                string document = ZalsalioConnectorDocument.Read(await response.Content.ReadAsStringAsync(), out value);
                // Publish returns null when it succeeds and a message when it refuses.
                Assert.Null(ZalsalioDashboardWrapperPublisher.Publish(document));
            }
            // One canvas yields four folders: the plain wrapper and its three mirrored ones.
            Assert.Equal(WrappersOf("main"), Wrappers());
        }

        [Fact]
        public void AnotherHostOrAnOversizedResponseIsRefused()
        {
            Assert.Throws<InvalidOperationException>(() => GetState("http://localhost:38529", 65536));
            Assert.Throws<InvalidOperationException>(() => GetState("http://127.0.0.1:38530", 65536));
            Assert.Throws<InvalidDataException>(() => GetState(ZalsalioProductIdentity.BridgeOrigin, 64));
        }

        [Fact]
        public void OnlyAVersionOneResponseHoldingADocumentObjectIsRead()
        {
            IDictionary<string, object> value;
            // The input has spaces but the result is the compact {"a":1}, so Read serializes the
            // document object again rather than returning its original text.
            Assert.Equal(J("{'a':1}"), ZalsalioConnectorDocument.Read(J("{ 'protocolVersion': 1, 'document': { 'a': 1 } }"), out value));
            // The cases refused are a top-level array, version 2, the version as the string "1"
            // (its type is checked, not only its value), a missing document and a document that is
            // an array.
            Assert.All(new[] { "[]", "{'protocolVersion':2,'document':{}}", "{'protocolVersion':'1','document':{}}", "{'protocolVersion':1}", "{'protocolVersion':1,'document':[]}" },
                body => Assert.Throws<InvalidDataException>(() => ZalsalioConnectorDocument.Read(J(body), out value)));
        }

        [Fact]
        public void ManagedWrappersAreSwitchedToWebRenderingAndSavedOnlyOnChange()
        {
            // This is the file GraphicalDashPlugin saves to; deleting it first lets File.Exists
            // prove that a save happened.
            string saved = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "GraphicalDash.json");
            if (File.Exists(saved)) File.Delete(saved);
            // GetSettings caches one store per process, so this is the dictionary the preferences
            // code changes; Clear drops entries left by other tests.
            Dictionary<string, GraphicalDashPluginParameters> parameters = GraphicalDashPlugin.GetSettings().Settings.DashParameters;
            parameters.Clear();
            parameters["ZALSALIO RenroTia - main"] = new GraphicalDashPluginParameters { RenderMode = DashRenderMode.Default };
            // An unmanaged folder; the count of 4 below shows it got no entry, while the existing
            // "main" entry was switched rather than added again.
            Directory.CreateDirectory(Path.Combine(Root, "ZALSALIO RenroTia - mine"));
            ZalsalioDashboardRenderPreferences.Configure(new PluginManager(new object[] { new GraphicalDashPlugin() }));
            try
            {
                Assert.Null(ZalsalioDashboardWrapperPublisher.Publish(Document(Canvas("main"))));
                Assert.Equal(WrappersOf("main"), parameters.Where(entry => entry.Value.RenderMode == DashRenderMode.Web).Select(entry => entry.Key).OrderBy(name => name, StringComparer.Ordinal));
                Assert.Equal(4, parameters.Count);
                Assert.True(File.Exists(saved));

                File.Delete(saved);
                // With nothing left to change, the call must not write the file.
                ZalsalioDashboardRenderPreferences.PreferWebRenderer();
                Assert.False(File.Exists(saved));
            }
            finally
            {
                // Stopping in finally keeps a failed assertion from leaving the preferences
                // configured for later tests.
                ZalsalioDashboardRenderPreferences.Stop();
            }
        }
    }
}
