using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZALSALIO.RenroTia
{
    /// <summary>
    /// Sends requests to the desktop app alone: a request for any origin other than
    /// ZalsalioProductIdentity.BridgeOrigin is refused before anything is sent, redirects are not
    /// followed, no proxy is used, and a response body longer than the caller's limit is refused.
    /// </summary>
    internal static class ZalsalioVerifiedHostClient
    {
        private static readonly Uri Origin = new Uri(ZalsalioProductIdentity.BridgeOrigin);
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false });

        internal static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, int maximumResponseLength)
        {
            Uri address = request.RequestUri;
            if (address == null || !address.IsAbsoluteUri ||
                Uri.Compare(address, Origin, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new InvalidOperationException("Only the ZALSALIO RenroTia desktop app on this computer can be reached.");
            }

            HttpResponseMessage response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            try
            {
                // The body is read up to the limit and kept in memory, so a long or endless
                // response fails here instead of in the caller's parser.
                if (response.Content.Headers.ContentLength > maximumResponseLength) throw Oversized();
                using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (MemoryStream body = new MemoryStream())
                {
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        if (body.Length + read > maximumResponseLength) throw Oversized();
                        body.Write(buffer, 0, read);
                    }
                    ByteArrayContent content = new ByteArrayContent(body.ToArray());
                    content.Headers.ContentType = response.Content.Headers.ContentType;
                    response.Content = content;
                }
                return response;
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }

        private static InvalidDataException Oversized()
        {
            return new InvalidDataException("The desktop app's response is too long.");
        }
    }
}
