/*
 * Tests ZalsalioDashboardWrapperPublisher against the DashTemplates folder under the test base
 * directory, which Clean empties before and after each test. Publish takes compiled document JSON
 * and returns null on success or a message for the user. The tests check the folders and marker
 * files one publish leaves behind, which folders a second publish removes or keeps, and that each
 * refusal leaves the earlier publish untouched. They also check how SelectScreenDashboard picks
 * the wrapper for a canvas and its mirroring.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static ZALSALIO.RenroTia.Tests.Documents;

namespace ZALSALIO.RenroTia.Tests
{
    public sealed class DashboardWrapperPublisherTests : IDisposable
    {
        public DashboardWrapperPublisherTests() { Clean(); }
        public void Dispose() { Clean(); }

        [Fact]
        public void EachCanvasGetsFourMirroredWrappersWithTheirFiles()
        {
            // Canvas "pit" targets the slug "pit-wall", so its folders are named after the slug,
            // while .zalsalio-canvas-id still holds the id "pit".
            Assert.Null(ZalsalioDashboardWrapperPublisher.Publish(Document(Canvas("main"), Canvas("pit", J(",'target':{'type':'simhub-wrapper','slug':'pit-wall'}")))));

            // In ordinal order "main" sorts before "pit-wall", which matches this concatenation.
            Assert.Equal(WrappersOf("main").Concat(WrappersOf("pit-wall")), Wrappers());
            string mirrored = Path.Combine(Root, "ZALSALIO RenroTia - pit-wall [mirror-hv]");
            // Three dot-marker files, plus the dashboard file and its .metadata file, both named
            // after the folder.
            Assert.Equal(
                new[] { ".zalsalio-canvas-id", ".zalsalio-managed-wrapper", ".zalsalio-screen-mirroring", "ZALSALIO RenroTia - pit-wall [mirror-hv].djson", "ZALSALIO RenroTia - pit-wall [mirror-hv].djson.metadata" },
                Directory.GetFiles(mirrored).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            Assert.Equal("pit", File.ReadAllText(Path.Combine(mirrored, ".zalsalio-canvas-id")));
            // The [mirror-hv] suffix is written to the marker as "hv". The dashboard text carries
            // the slug, both mirror flags and a title made from the suite name, the canvas name
            // and the suffix.
            Assert.Equal("hv", File.ReadAllText(Path.Combine(mirrored, ".zalsalio-screen-mirroring")));
            string dashboard = File.ReadAllText(Path.Combine(mirrored, "ZALSALIO RenroTia - pit-wall [mirror-hv].djson"));
            Assert.Contains("target=pit-wall", dashboard);
            Assert.Contains("mirrorHorizontal=1", dashboard);
            Assert.Contains("mirrorVertical=1", dashboard);
            Assert.Contains("\"Title\":\"Suite - Canvas pit [mirror-hv]\"", dashboard);
        }

        [Fact]
        public void RetiredManagedWrappersAreRemovedAndOthersLeftAlone()
        {
            // The first publish leaves twelve folders, four for each canvas.
            Assert.Null(ZalsalioDashboardWrapperPublisher.Publish(Document(Canvas("main"), Canvas("pit"), Canvas("off"))));
            // The "mine" folder has no marker. The "Racing Wall" folder has a different prefix but
            // holds the managed marker.
            Directory.CreateDirectory(Path.Combine(Root, "ZALSALIO RenroTia - mine"));
            Directory.CreateDirectory(Path.Combine(Root, "ZALSALIO Racing Wall - old"));
            File.WriteAllText(Path.Combine(Root, "ZALSALIO Racing Wall - old", ".zalsalio-managed-wrapper"), "old");

            // Canvas "pit" moves to the slug "pit-two" and canvas "off" is disabled, so their old
            // wrappers are retired.
            Assert.Null(ZalsalioDashboardWrapperPublisher.Publish(Document(
                Canvas("main"), Canvas("pit", J(",'target':{'type':'simhub-wrapper','slug':'pit-two'}")), Canvas("off", J(",'enabled':false")))));

            // The folders of "pit" and "off" are gone, and so is the marked "Racing Wall - old"
            // folder. The unmarked "mine" folder stays.
            Assert.Equal(WrappersOf("main").Concat(new[] { "ZALSALIO RenroTia - mine" }).Concat(WrappersOf("pit-two")), Wrappers());
        }

        [Fact]
        public void EachRefusalComesBackAndNothingIsWritten()
        {
            // Publishes "kept" first; after every refusal its four folders must remain exactly as
            // they were, with nothing added or removed.
            Assert.Null(ZalsalioDashboardWrapperPublisher.Publish(Document(Canvas("kept"))));
            string good = Canvas("new");
            // Each pair is an input and the exact message expected. Schema 62 is refused while 5
            // gets as far as the name check. The first canvas is the valid `good`, so "Canvas 1"
            // and "Dashboard 1" name the second element and the index counts from 0. The id
            // "Upper", the slug "a--b", a width of 16385 and a missing height are each refused.
            var refusals = new[]
            {
                Tuple.Create("[]", "Compiled dashboard schema is not supported by the SimHub wrapper publisher."),
                Tuple.Create(J("{'schemaVersion':62,'suite':{'name':'Suite','canvases':[]}}"), "Compiled dashboard schema is not supported by the SimHub wrapper publisher."),
                Tuple.Create(J("{'schemaVersion':5,'suite':{'name':' ','canvases':[]}}"), "Compiled dashboard suite metadata is invalid."),
                Tuple.Create(J("{'schemaVersion':5,'suite':{'name':'Suite','canvases':{}}}"), "The dashboard list could not be read. Save your layouts in RenroTia and try again."),
                Tuple.Create(Document(good, "7"), "Canvas 1 is invalid."),
                Tuple.Create(Document(good, Canvas("Upper")), "Canvas 1 has an unsafe id or wrapper slug."),
                Tuple.Create(Document(good, Canvas("bad", J(",'target':{'type':'simhub-wrapper','slug':'a--b'}"))), "Canvas 1 has an unsafe id or wrapper slug."),
                Tuple.Create(Document(good, J("{'id':'bad','referenceSize':{'width':800,'height':480}}")), "Dashboard 1 needs a name."),
                Tuple.Create(Document(good, J("{'id':'big','name':'Big','referenceSize':{'width':16385,'height':480}}")), "Canvas 1 has unsupported reference dimensions."),
                Tuple.Create(Document(good, J("{'id':'flat','name':'Flat','referenceSize':{'width':800}}")), "Canvas 1 has unsupported reference dimensions."),
            };
            foreach (var refusal in refusals)
            {
                Assert.Equal(refusal.Item2, ZalsalioDashboardWrapperPublisher.Publish(refusal.Item1));
                Assert.Equal(WrappersOf("kept"), Wrappers());
            }
        }

        [Fact]
        public void AScreenGetsTheOneManagedWrapperWithItsMirroring()
        {
            Assert.Null(ZalsalioDashboardWrapperPublisher.Publish(Document(Canvas("main", J(",'target':{'type':'simhub-wrapper','slug':'wall'}")))));

            // With (false, true) the answer is the [mirror-v] wrapper and with (false, false) the
            // plain one; a canvas with no wrapper throws.
            Assert.Equal("ZALSALIO RenroTia - wall [mirror-v]", ZalsalioDashboardWrapperPublisher.SelectScreenDashboard("main", false, true));
            Assert.Equal("ZALSALIO RenroTia - wall", ZalsalioDashboardWrapperPublisher.SelectScreenDashboard("main", false, false));
            Assert.Throws<InvalidOperationException>(() => ZalsalioDashboardWrapperPublisher.SelectScreenDashboard("other", false, false));

            string copy = Path.Combine(Root, "ZALSALIO RenroTia - copy");
            Directory.CreateDirectory(copy);
            // The copy includes the canvas-id and managed markers, so two wrappers now claim
            // "main" and the selection throws instead of choosing one.
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "ZALSALIO RenroTia - wall"))) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            Assert.Throws<InvalidOperationException>(() => ZalsalioDashboardWrapperPublisher.SelectScreenDashboard("main", false, false));
        }
    }
}
