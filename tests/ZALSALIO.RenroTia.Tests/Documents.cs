/*
 * Helpers shared by the tests: they build compiled documents from short JSON pieces and list the
 * wrapper folders under DashTemplates. Parallel test runs are switched off for the whole assembly,
 * because all tests share that folder, the static dashboard settings and the app's fixed origin.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALSALIO.RenroTia.Tests
{
    /// <summary>Builds compiled dashboard documents and reads the wrapper folders under the test's base directory.</summary>
    internal static class Documents
    {
        /// <summary>
        /// The folder the tests expect the publisher to write wrappers into.
        /// </summary>
        internal static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DashTemplates");

        /// <summary>JSON written with single quotes for readability.</summary>
        internal static string J(string json) { return json.Replace('\'', '"'); }

        internal static string Document(params string[] canvases)
        {
            // Canvas texts are inserted without checks, so a test can pass an invalid item such as
            // "7".
            return J("{'schemaVersion':61,'suite':{'name':'Suite','canvases':[" + string.Join(",", canvases) + "]}}");
        }

        internal static string Canvas(string id, string extra = "")
        {
            // `extra` is appended inside the object after referenceSize, so it must begin with a
            // comma, as in ",'enabled':false".
            return J("{'id':'" + id + "','name':'Canvas " + id + "','referenceSize':{'width':800,'height':480}" + extra + "}");
        }

        internal static string[] Wrappers()
        {
            // Returns folder names only, sorted ordinally, and an empty array when Root does not
            // exist.
            return Directory.Exists(Root) ? Directory.GetDirectories(Root).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray() : new string[0];
        }

        internal static string[] WrappersOf(string slug)
        {
            string prefix = "ZALSALIO RenroTia - " + slug;
            // This listing is already in ordinal order: the plain name is a prefix of the others,
            // and "]" sorts before "v", so [mirror-h] comes before [mirror-hv].
            return new[] { prefix, prefix + " [mirror-h]", prefix + " [mirror-hv]", prefix + " [mirror-v]" };
        }

        internal static void Clean()
        {
            // Deletes Root and everything in it.
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }
}
