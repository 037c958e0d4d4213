/*
 * Holds fixed names and paths, and parses the bridge's reply envelope into a dictionary plus a
 * canonical JSON string of its document.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using SimHub.Plugins;

namespace ZALSALIO.RenroTia
{
    internal static class ZalsalioProductIdentity
    {
        internal const string ProductName = "ZALSALIO RenroTia";
        internal const string WrapperDirectoryPrefix = "ZALSALIO RenroTia - ";
        internal const string DashboardWebDirectoryName = "ZALSALIORenroTiaDashboard";
        /// <summary>
        /// Lies under the host process's base directory and holds the binding.txt that the
        /// connector poll reads.
        /// </summary>
        internal static readonly string PluginDataDirectory = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "ZALSALIO.RenroTia.Connector");
        /// <summary>
        /// A loopback address, so the bridge is reached only on this machine.
        /// </summary>
        internal const string BridgeOrigin = "http://127.0.0.1:38529";
    }

    internal static class ZalsalioConnectorDocument
    {
        internal const int MaximumDocumentLength = 64 * 1024 * 1024;
        /// <summary>
        /// 33,554,432 plus 65,536 gives 33,619,968 characters for the whole reply, below the
        /// 67,108,864 allowed when re-serializing a document.
        /// </summary>
        internal const int MaximumResponseLength = 32 * 1024 * 1024 + 64 * 1024;

        internal static JavaScriptSerializer CreateDocumentSerializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = MaximumDocumentLength };
        }

        /// <summary>
        /// Requires an object whose protocolVersion deserializes to the integer 1 and whose
        /// "document" is an object; otherwise it throws InvalidDataException, and malformed or
        /// oversized JSON fails in the deserializer first.
        /// </summary>
        internal static string Read(
            string body,
            out System.Collections.Generic.IDictionary<string, object> documentValue)
        {
            JavaScriptSerializer transportSerializer = new JavaScriptSerializer
            {
                MaxJsonLength = MaximumResponseLength
            };
            System.Collections.Generic.IDictionary<string, object> response =
                transportSerializer.DeserializeObject(body) as System.Collections.Generic.IDictionary<string, object>;
            object protocolValue;
            object document;
            if (response == null || !response.TryGetValue("protocolVersion", out protocolValue) ||
                !object.Equals(protocolValue, 1) || !response.TryGetValue("document", out document) ||
                !(document is System.Collections.Generic.IDictionary<string, object> value))
            {
                throw new InvalidDataException("The desktop connector response is invalid.");
            }
            documentValue = value;
            // Re-serializing gives the string that Poll compares with the last published one and
            // hands to the publisher.
            return CreateDocumentSerializer().Serialize(documentValue);
        }
    }
}
