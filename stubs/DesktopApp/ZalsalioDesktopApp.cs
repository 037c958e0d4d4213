// Stand-in for the ZALSALIO RenroTia desktop app, a separate program the connector plugin talks to.
// It listens on the loopback address only, pairs by writing a new token to the binding file when
// there is none (the file the plugin reads), checks the connector token against that file,
// serves the connector document of a file, and answers the displays report with the leases of a
// file, granted by this process for the next 30 seconds. It is not the desktop app.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZALSALIO.RenroTia.Stubs
{
    public sealed class ZalsalioDesktopApp : IDisposable
    {
        public const string Origin = "http://127.0.0.1:38529/";
        readonly HttpListener listener = new HttpListener();
        readonly string documentFile, leasesFile, bindingFile;

        /// <summary>Usage: ZalsalioDesktopApp.exe DOCUMENT.json LEASES.json BINDING.txt; Enter stops it.</summary>
        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: ZalsalioDesktopApp.exe DOCUMENT.json LEASES.json BINDING.txt");
                Environment.Exit(2);
            }
            using (new ZalsalioDesktopApp(args[0], args[1], args[2]))
            {
                Console.WriteLine("Listening on " + Origin + "; press Enter to stop.");
                Console.ReadLine();
            }
        }

        public ZalsalioDesktopApp(string documentFile, string leasesFile, string bindingFile)
        {
            this.documentFile = documentFile;
            this.leasesFile = leasesFile;
            this.bindingFile = bindingFile;
            if (!File.Exists(bindingFile))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(bindingFile)));
                File.WriteAllText(bindingFile, Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"));
            }
            listener.Prefixes.Add(Origin);
            listener.Start();
            Task.Run(() => Serve());
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception error) { Console.Error.WriteLine("Request failed: " + error.Message); context.Response.StatusCode = 500; }
                finally { context.Response.Close(); }
            }
        }

        void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            if (request.Headers["x-zalsalio-connector-token"] != File.ReadAllText(bindingFile).Trim())
            {
                context.Response.StatusCode = 401;
                return;
            }
            string body;
            if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/zalsalio-renrotia/v1/connector/state")
            {
                body = "{\"protocolVersion\":1,\"document\":" + File.ReadAllText(documentFile) + "}";
            }
            else if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/zalsalio-renrotia/v1/connector/displays")
            {
                using (StreamReader reader = new StreamReader(request.InputStream)) Console.WriteLine("Displays: " + reader.ReadToEnd());
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                object[] leases = serializer.DeserializeObject(File.ReadAllText(leasesFile)) as object[] ?? new object[0];
                Process self = Process.GetCurrentProcess();
                foreach (IDictionary<string, object> lease in leases)
                {
                    lease["ownerPid"] = self.Id;
                    lease["ownerCreationTime"] = self.StartTime.ToUniversalTime().ToFileTimeUtc().ToString(CultureInfo.InvariantCulture);
                    lease["expiresAtUnixMs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 30000;
                }
                body = serializer.Serialize(new Dictionary<string, object> { { "protocolVersion", 1 }, { "leases", leases } });
            }
            else
            {
                context.Response.StatusCode = 404;
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
