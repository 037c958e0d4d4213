/*
 * Publishes a compiled JSON dashboard document as SimHub dashboard template folders, each wrapping
 * one canvas in a full-size web page item that loads the dashboard runtime. Publish checks the
 * schema version and suite, validates every canvas through ReadCanvas before touching disk, then
 * writes four mirroring variants per enabled canvas via WriteWrapper, which builds the .djson and
 * sidecar files and tags the folder with marker files. After a successful run, marked folders that
 * were not written this time are deleted, so the published folders match the enabled canvases.
 * SelectScreenDashboard later reads the same marker files to find the folder for a canvas id and
 * mirroring pair. Two plain records close the file: a lease whose IsValid enforces formats and a
 * sixty-second expiry window, and a status with idle defaults.
 */
using SimHub.Plugins;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ZALSALIO.RenroTia
{
    internal static class ZalsalioDashboardWrapperPublisher
    {
        /// <summary>
        /// The constants from 61 down to 5 together form the set of schema versions Publish
        /// accepts; each is tested by name in that method's condition, so a new version needs both
        /// a constant here and a clause there.
        /// </summary>
        private const int DashboardSchemaVersion = 61;
        private const int ExpandedCompositionDashboardSchemaVersion = 60;
        private const int TextTemplateDashboardSchemaVersion = 59;
        private const int UnboundedLayerHeightDashboardSchemaVersion = 58;
        private const int ScreenCaptureDashboardSchemaVersion = 57;
        private const int RuleEvaluationDashboardSchemaVersion = 56;
        private const int SurfaceFlashDashboardSchemaVersion = 55;
        private const int AutoScrollDashboardSchemaVersion = 54;
        private const int FuelGaugeDashboardSchemaVersion = 53;
        private const int DriverDataDashboardSchemaVersion = 52;
        private const int ShaderPaletteDashboardSchemaVersion = 51;
        private const int ListConditionsDashboardSchemaVersion = 50;
        private const int ManufacturerLogoDashboardSchemaVersion = 49;
        private const int BoxRepeatDashboardSchemaVersion = 48;
        private const int RepeatDashboardSchemaVersion = 47;
        private const int FuelTimingDashboardSchemaVersion = 46;
        private const int RetainedSectorsDashboardSchemaVersion = 45;
        private const int ChatEventsDashboardSchemaVersion = 44;
        private const int CooldownDashboardSchemaVersion = 43;
        private const int ContentConditionsDashboardSchemaVersion = 42;
        private const int NetworkLightingDashboardSchemaVersion = 41;
        private const int CombinedLightingDashboardSchemaVersion = 40;
        private const int SectorsReferenceDashboardSchemaVersion = 39;
        private const int TireGroupsDashboardSchemaVersion = 38;
        private const int VideoDeliveryDashboardSchemaVersion = 37;
        private const int FitHeightDashboardSchemaVersion = 36;
        private const int DataTypographyDashboardSchemaVersion = 35;
        private const int FitWidthDashboardSchemaVersion = 34;
        private const int FlagBarDashboardSchemaVersion = 33;
        private const int WidgetConditionsDashboardSchemaVersion = 32;
        private const int ResponsiveWidgetsDashboardSchemaVersion = 31;
        private const int RelativeBattleDashboardSchemaVersion = 30;
        private const int FlatTrackMapDashboardSchemaVersion = 29;
        private const int PitStrategyDashboardSchemaVersion = 28;
        private const int ConditionalSettingsDashboardSchemaVersion = 27;
        private const int LayerVisibilityDashboardSchemaVersion = 26;
        private const int IracingChatDashboardSchemaVersion = 25;
        private const int BasicLeaderboardDashboardSchemaVersion = 24;
        private const int IndicatorDashboardSchemaVersion = 23;
        private const int TransparentBackgroundDashboardSchemaVersion = 22;
        private const int FixedGroupsDashboardSchemaVersion = 21;
        private const int ChangeConditionsDashboardSchemaVersion = 20;
        private const int WheelProfilesDashboardSchemaVersion = 19;
        private const int ThemeReferencesDashboardSchemaVersion = 18;
        private const int LibraryAvailabilityDashboardSchemaVersion = 17;
        private const int ThemeRecipesDashboardSchemaVersion = 16;
        private const int DedicatedDriverTablesDashboardSchemaVersion = 15;
        private const int PreviousDriverTablesDashboardSchemaVersion = 14;
        private const int LegacySceneVisibilityDashboardSchemaVersion = 13;
        private const int EditableDataDashboardSchemaVersion = 12;
        private const int PreviousDashboardSchemaVersion = 11;
        private const int OlderDashboardSchemaVersion = 10;
        private const int LegacyDashboardSchemaVersion = 9;
        private const int OldestDashboardSchemaVersion = 8;
        private const int EarlierDashboardSchemaVersion = 7;
        private const int EarliestDashboardSchemaVersion = 6;
        private const int FoundationalDashboardSchemaVersion = 5;
        /// <summary>
        /// Inclusive upper bound for reference width and height in ReadCanvas; values below 1 are
        /// rejected as well, so each dimension must lie in 1..16384.
        /// </summary>
        private const int MaximumDimension = 16384;
        /// <summary>
        /// Read first by DevelopmentAddress; when this variable holds non-blank text, the
        /// development URL file in the plugin data directory is not consulted.
        /// </summary>
        private const string DashboardDevelopmentUrlVariable = "ZALSALIO_RENROTIA_DASHBOARD_DEV_URL";
        private const string DashboardDevelopmentUrlFile = "dashboard-development-url.txt";
        /// <summary>
        /// Every wrapper folder gets this file, holding the canvas slug. Cleanup and
        /// SelectScreenDashboard act only on folders that contain it, so other dashboards sharing
        /// the name prefix are never deleted or selected.
        /// </summary>
        private const string ManagedMarkerName = ".zalsalio-managed-wrapper";
        /// <summary>
        /// No folder is written under this prefix any more; RemoveRetiredWrappers deletes any
        /// folder with this prefix that carries the marker file.
        /// </summary>
        private const string LegacyWrapperDirectoryPrefix = "ZALSALIO Racing Wall - ";
        /// <summary>
        /// Accepts runs of lowercase letters and digits joined by single hyphens: "pit-wall-2"
        /// matches, while "Pit", "-a", "a--b" and "a-" fail. Because the slug becomes part of a
        /// folder name and a query value, this keeps separators, dots and spaces out of both.
        /// </summary>
        private static readonly Regex SafeSlug = new Regex("^[a-z0-9]+(?:-[a-z0-9]+)*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Lazy computes the value once per process and caches it, so a runtime index.html replaced
        /// later in the same process is not re-hashed. The hash ends up as the runtime parameter of
        /// the release address, giving a changed runtime a different StartAddress.
        /// </summary>
        private static readonly Lazy<string> RuntimeBuildId = new Lazy<string>(() =>
        {
            string runtimeIndex = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web", ZalsalioProductIdentity.DashboardWebDirectoryName, "index.html");
            try
            {
                using (SHA256 hash = SHA256.Create())
                {
                    // BitConverter yields hyphen-separated uppercase pairs; removing hyphens and
                    // lowercasing gives a 64-character lowercase hex string.
                    return BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(runtimeIndex))).Replace("-", "").ToLowerInvariant();
                }
            }
            // The runtime is packaged with the connector; an unavailable build identity uses the stable runtime address.
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        });
        /// <summary>
        /// One serializer instance reads the compiled document and writes both the .djson and its
        /// metadata sidecar.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = ZalsalioConnectorDocument.CreateDocumentSerializer();

        /// <summary>
        /// Returns null on success or a user-facing message on failure. All validation happens
        /// before DashTemplates is created or written, so a bad schema, suite or canvas leaves
        /// existing wrappers untouched. Any exception during the run is logged in full and reduced
        /// to a generic message, so callers never receive an exception from here.
        /// </summary>
        internal static string Publish(string compiledDocument)
        {
            try
            {
                IDictionary<string, object> source = Serializer.DeserializeObject(compiledDocument) as IDictionary<string, object>;
                // IntegerValue yields -1 for a null document, a missing key or a non-numeric
                // value, and -1 matches no accepted version, so such documents fail the check
                // below.
                int schemaVersion = IntegerValue(source, "schemaVersion");
                // Accepts exactly the versions 5 through 61; a document reporting 4 or 62 is
                // rejected with this message.
                if (source == null || (schemaVersion != DashboardSchemaVersion && schemaVersion != ExpandedCompositionDashboardSchemaVersion && schemaVersion != TextTemplateDashboardSchemaVersion && schemaVersion != UnboundedLayerHeightDashboardSchemaVersion && schemaVersion != ScreenCaptureDashboardSchemaVersion && schemaVersion != RuleEvaluationDashboardSchemaVersion && schemaVersion != SurfaceFlashDashboardSchemaVersion && schemaVersion != AutoScrollDashboardSchemaVersion && schemaVersion != FuelGaugeDashboardSchemaVersion && schemaVersion != DriverDataDashboardSchemaVersion && schemaVersion != ShaderPaletteDashboardSchemaVersion && schemaVersion != ListConditionsDashboardSchemaVersion && schemaVersion != ManufacturerLogoDashboardSchemaVersion && schemaVersion != BoxRepeatDashboardSchemaVersion && schemaVersion != RepeatDashboardSchemaVersion && schemaVersion != FuelTimingDashboardSchemaVersion && schemaVersion != RetainedSectorsDashboardSchemaVersion && schemaVersion != ChatEventsDashboardSchemaVersion && schemaVersion != CooldownDashboardSchemaVersion && schemaVersion != ContentConditionsDashboardSchemaVersion && schemaVersion != NetworkLightingDashboardSchemaVersion && schemaVersion != CombinedLightingDashboardSchemaVersion && schemaVersion != SectorsReferenceDashboardSchemaVersion && schemaVersion != TireGroupsDashboardSchemaVersion && schemaVersion != VideoDeliveryDashboardSchemaVersion && schemaVersion != FitHeightDashboardSchemaVersion && schemaVersion != DataTypographyDashboardSchemaVersion && schemaVersion != FitWidthDashboardSchemaVersion && schemaVersion != FlagBarDashboardSchemaVersion && schemaVersion != WidgetConditionsDashboardSchemaVersion && schemaVersion != ResponsiveWidgetsDashboardSchemaVersion && schemaVersion != RelativeBattleDashboardSchemaVersion && schemaVersion != FlatTrackMapDashboardSchemaVersion && schemaVersion != PitStrategyDashboardSchemaVersion && schemaVersion != ConditionalSettingsDashboardSchemaVersion && schemaVersion != LayerVisibilityDashboardSchemaVersion && schemaVersion != IracingChatDashboardSchemaVersion && schemaVersion != BasicLeaderboardDashboardSchemaVersion && schemaVersion != IndicatorDashboardSchemaVersion && schemaVersion != TransparentBackgroundDashboardSchemaVersion && schemaVersion != FixedGroupsDashboardSchemaVersion && schemaVersion != ChangeConditionsDashboardSchemaVersion && schemaVersion != WheelProfilesDashboardSchemaVersion && schemaVersion != ThemeReferencesDashboardSchemaVersion && schemaVersion != LibraryAvailabilityDashboardSchemaVersion && schemaVersion != ThemeRecipesDashboardSchemaVersion && schemaVersion != DedicatedDriverTablesDashboardSchemaVersion && schemaVersion != PreviousDriverTablesDashboardSchemaVersion && schemaVersion != LegacySceneVisibilityDashboardSchemaVersion && schemaVersion != EditableDataDashboardSchemaVersion && schemaVersion != PreviousDashboardSchemaVersion && schemaVersion != OlderDashboardSchemaVersion && schemaVersion != LegacyDashboardSchemaVersion && schemaVersion != OldestDashboardSchemaVersion && schemaVersion != EarlierDashboardSchemaVersion && schemaVersion != EarliestDashboardSchemaVersion && schemaVersion != FoundationalDashboardSchemaVersion))
                {
                    return "Compiled dashboard schema is not supported by the SimHub wrapper publisher.";
                }

                IDictionary<string, object> suite = MapValue(source, "suite");
                string suiteName = StringValue(suite, "name");
                if (suite == null || String.IsNullOrWhiteSpace(suiteName))
                {
                    return "Compiled dashboard suite metadata is invalid.";
                }

                object canvases;
                // Only a JSON array (which the deserializer yields as object[]) passes. An empty
                // array passes too: nothing is written, the active set stays empty, and
                // RemoveRetiredWrappers then deletes every marked wrapper folder.
                if (!suite.TryGetValue("canvases", out canvases) || !(canvases is object[]))
                {
                    return "The dashboard list could not be read. Save your layouts in RenroTia and try again.";
                }

                // The index is the entry's zero-based position, used only in error messages; an
                // entry that is not a JSON object reaches ReadCanvas as null and reports "Canvas N
                // is invalid".
                CanvasPublication[] publications = Values(suite, "canvases").Select((value, index) => ReadCanvas(value as IDictionary<string, object>, index)).ToArray();
                // Only the first error in array order is returned. Disabled canvases are validated
                // too, so an invalid disabled canvas still blocks the whole publication.
                CanvasPublication rejected = publications.FirstOrDefault(canvas => canvas.Error != null);
                if (rejected != null)
                {
                    return rejected.Error;
                }

                // The same DashTemplates root under the SimHub base directory is searched by
                // SelectScreenDashboard.
                string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DashTemplates");
                Directory.CreateDirectory(root);
                HashSet<string> activeDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Each enabled canvas yields four folders in this order: no suffix, " [mirror-v]",
                // " [mirror-h]", " [mirror-hv]". Two enabled canvases with the same slug write
                // into the same folders, and the later canvas's files replace the earlier's.
                foreach (CanvasPublication canvas in publications.Where(canvas => canvas.Enabled))
                {
                    foreach (bool mirrorHorizontal in new[] { false, true })
                    {
                        foreach (bool mirrorVertical in new[] { false, true })
                        {
                            string mirrors = MirroringKey(mirrorHorizontal, mirrorVertical);
                            string mirrorSuffix = mirrors.Length == 0 ? String.Empty : " [mirror-" + mirrors + "]";
                            string wrapperDirectory = Path.Combine(root, ZalsalioProductIdentity.WrapperDirectoryPrefix + canvas.Slug + mirrorSuffix);
                            // Full paths are compared without regard to case, matching how
                            // RemoveRetiredWrappers normalises the folders it finds; every folder
                            // added here survives cleanup.
                            activeDirectories.Add(Path.GetFullPath(wrapperDirectory));
                            WriteWrapper(wrapperDirectory, suiteName, canvas, mirrorHorizontal, mirrorVertical);
                        }
                    }
                }

                // Runs only after every wrapper has been written; an exception while writing jumps
                // to the catch, so retired folders are then left in place.
                RemoveRetiredWrappers(root, activeDirectories);
                // Reached only on success, after files and cleanup are done.
                ZalsalioDashboardRenderPreferences.PreferWebRenderer();
                return null;
            }
            catch (Exception error)
            {
                SimHub.Logging.Current.Error("ZALSALIO SimHub dashboard wrappers could not be published: " + error);
                return "SimHub dashboard wrappers could not be published.";
            }
        }

        /// <summary>
        /// Turns one canvas entry into a publication, or an Invalid one carrying its message. The
        /// slug is target.slug only when target.type is exactly "simhub-wrapper"; otherwise the id
        /// doubles as the slug. Checks run in order (null entry, id and slug pattern, name,
        /// dimensions) and the first failure decides the message.
        /// </summary>
        private static CanvasPublication ReadCanvas(IDictionary<string, object> source, int index)
        {
            if (source == null)
            {
                return CanvasPublication.Invalid("Canvas " + index + " is invalid.");
            }
            string id = StringValue(source, "id");
            string name = StringValue(source, "name");
            IDictionary<string, object> size = MapValue(source, "referenceSize");
            int width = IntegerValue(size, "width");
            int height = IntegerValue(size, "height");
            IDictionary<string, object> target = MapValue(source, "target");
            string slug = String.Equals(StringValue(target, "type"), "simhub-wrapper", StringComparison.Ordinal)
                ? StringValue(target, "slug")
                : id;
            // A missing id or slug reads as empty text and fails the pattern, so it is reported as
            // an unsafe id or slug rather than as missing.
            if (!SafeSlug.IsMatch(id) || !SafeSlug.IsMatch(slug))
            {
                return CanvasPublication.Invalid("Canvas " + index + " has an unsafe id or wrapper slug.");
            }
            if (String.IsNullOrWhiteSpace(name))
            {
                return CanvasPublication.Invalid("Dashboard " + index + " needs a name.");
            }
            // Missing or non-numeric dimensions read as -1 and fail here; for example 1920 by 480
            // passes, while 0 or 20000 in either dimension is rejected.
            if (width < 1 || width > MaximumDimension || height < 1 || height > MaximumDimension)
            {
                return CanvasPublication.Invalid("Canvas " + index + " has unsupported reference dimensions.");
            }
            object enabledObject;
            // Enabled defaults to true: an absent key, or a value that is not a JSON boolean (such
            // as the string "false"), counts as enabled; only a literal false disables the canvas.
            bool enabled = !source.TryGetValue("enabled", out enabledObject) || !(enabledObject is bool) || (bool)enabledObject;
            return new CanvasPublication(id, name, slug, width, height, enabled, null);
        }

        /// <summary>
        /// Returns the .djson file name without extension, which WriteWrapper makes equal to the
        /// folder name. A folder qualifies only with the managed marker, a trimmed canvas-id file
        /// equal to canvasId (ordinal, case-sensitive) and a trimmed mirroring file equal to the
        /// key; a missing mirroring file counts as the unmirrored key.
        /// </summary>
        internal static string SelectScreenDashboard(string canvasId, bool horizontal, bool vertical)
        {
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DashTemplates");
            string mirrors = MirroringKey(horizontal, vertical);
            // Take(2) stops scanning once a second .djson is found, which is enough to tell one
            // match from several; a missing DashTemplates folder makes GetDirectories throw.
            string[] dashboards = Directory.GetDirectories(root, ZalsalioProductIdentity.WrapperDirectoryPrefix + "*")
                .Where(directory => File.Exists(Path.Combine(directory, ManagedMarkerName)) &&
                    File.Exists(Path.Combine(directory, ".zalsalio-canvas-id")) &&
                    File.ReadAllText(Path.Combine(directory, ".zalsalio-canvas-id")).Trim() == canvasId &&
                    (File.Exists(Path.Combine(directory, ".zalsalio-screen-mirroring")) ? File.ReadAllText(Path.Combine(directory, ".zalsalio-screen-mirroring")).Trim() : String.Empty) == mirrors)
                .SelectMany(directory => Directory.GetFiles(directory, "*.djson"))
                .Take(2)
                .ToArray();
            // Zero matches and two or more matches, whether across folders or within one folder,
            // both throw the same exception, so callers get a name only when the choice is
            // unambiguous.
            if (dashboards.Length != 1)
            {
                throw new InvalidOperationException("The dashboard wrapper is unavailable.");
            }
            return Path.GetFileNameWithoutExtension(dashboards[0]);
        }

        /// <summary>
        /// Yields "", "h", "v" or "hv", with h always before v; the same key is used in the folder
        /// suffix, the title suffix, the mirroring marker file and the identity string.
        /// </summary>
        private static string MirroringKey(bool horizontal, bool vertical)
        {
            return (horizontal ? "h" : String.Empty) + (vertical ? "v" : String.Empty);
        }

        /// <summary>
        /// Adds nothing for the unmirrored variant, so its identity stays "dashboard:slug" or
        /// "screen:slug"; slug "main" mirrored both ways gives "dashboard:main:mirrors-hv".
        /// </summary>
        private static string MirroringIdentity(bool horizontal, bool vertical)
        {
            return horizontal || vertical ? ":mirrors-" + MirroringKey(horizontal, vertical) : String.Empty;
        }

        /// <summary>
        /// Writes the .djson and metadata first and the three marker files last; until the managed
        /// marker exists, cleanup and selection ignore the folder. Rewriting an existing folder
        /// replaces each file through WriteAtomic.
        /// </summary>
        private static void WriteWrapper(string directory, string suiteName, CanvasPublication canvas, bool horizontal, bool vertical)
        {
            Directory.CreateDirectory(directory);
            // For suite "Garage", canvas "Wheel" and key "hv" the title is "Garage - Wheel
            // [mirror-hv]"; the unmirrored variant has no bracket suffix.
            string dashboardTitle = suiteName + " - " + canvas.Name;
            string mirrors = MirroringKey(horizontal, vertical);
            if (mirrors.Length > 0)
            {
                dashboardTitle += " [mirror-" + mirrors + "]";
            }
            string name = Path.GetFileName(directory);
            IDictionary<string, object> dashboard = CreateDashboard(dashboardTitle, canvas, horizontal, vertical);
            IDictionary<string, object> metadata = CreateMetadata(dashboardTitle, canvas);
            // Naming the .djson after its folder is what lets SelectScreenDashboard return the
            // folder name from the file name.
            WriteAtomic(Path.Combine(directory, name + ".djson"), Serializer.Serialize(dashboard));
            WriteAtomic(Path.Combine(directory, name + ".djson.metadata"), Serializer.Serialize(metadata));
            // The mirroring file for the unmirrored variant is empty, which SelectScreenDashboard
            // reads the same as a missing file.
            WriteAtomic(Path.Combine(directory, ManagedMarkerName), canvas.Slug);
            WriteAtomic(Path.Combine(directory, ".zalsalio-canvas-id"), canvas.Id);
            WriteAtomic(Path.Combine(directory, ".zalsalio-screen-mirroring"), mirrors);
        }

        /// <summary>
        /// Builds the SimHub .djson: one screen at the canvas reference size on a fully transparent
        /// background ("#00000000" has zero alpha). The Id comes from StableGuid over the slug and
        /// mirroring, so republishing the same canvas keeps the same dashboard id. The embedded
        /// metadata comes from CreateMetadata, as does the separate sidecar, so both agree.
        /// </summary>
        private static IDictionary<string, object> CreateDashboard(string title, CanvasPublication canvas, bool horizontal, bool vertical)
        {
            IDictionary<string, object> metadata = CreateMetadata(title, canvas);
            return new Dictionary<string, object>
            {
                { "DashboardDebugManager", new Dictionary<string, object>
                    {
                        { "LastPlacement", "0,0," + canvas.Width + "," + canvas.Height },
                        { "Maximized", true }
                    }
                },
                { "Version", 2 },
                { "Id", StableGuid("dashboard:" + canvas.Slug + MirroringIdentity(horizontal, vertical)).ToString() },
                { "BaseHeight", canvas.Height },
                { "BaseWidth", canvas.Width },
                { "BackgroundColor", "#00000000" },
                { "Screens", new object[] { CreateScreen(canvas, horizontal, vertical) } },
                { "SnapToGrid", false },
                { "HideLabels", true },
                { "ShowForeground", true },
                { "ForegroundOpacity", 100 },
                { "ShowBackground", false },
                { "BackgroundOpacity", 0 },
                { "ShowBoundingRectangles", false },
                { "GridSize", 10 },
                { "Images", new object[0] },
                { "Metadata", metadata },
                { "ShowOnScreenControls", false },
                { "IsOverlay", false },
                { "EnableClickThroughOverlay", false },
                { "EnableOnDashboardMessaging", true }
            };
        }

        /// <summary>
        /// The single screen is flagged for in-game, idle and pit use with empty expressions. Its
        /// id uses the "screen:" prefix, so for the same slug and mirroring it always differs from
        /// the dashboard id.
        /// </summary>
        private static IDictionary<string, object> CreateScreen(CanvasPublication canvas, bool horizontal, bool vertical)
        {
            return new Dictionary<string, object>
            {
                { "Name", canvas.Name },
                { "InGameScreen", true },
                { "IdleScreen", true },
                { "PitScreen", true },
                { "ScreenId", StableGuid("screen:" + canvas.Slug + MirroringIdentity(horizontal, vertical)).ToString() },
                { "AllowOverlays", true },
                { "IsForegroundLayer", false },
                { "IsOverlayLayer", false },
                { "OverlayTriggerExpression", new Dictionary<string, object> { { "Expression", "" } } },
                { "ScreenEnabledExpression", new Dictionary<string, object> { { "Expression", "" } } },
                { "OverlayMaxDuration", 0 },
                { "OverlayMinDuration", 0 },
                { "IsBackgroundLayer", false },
                { "BackgroundColor", "#00000000" },
                { "Items", new object[] { CreateWebPage(canvas, horizontal, vertical) } }
            };
        }

        /// <summary>
        /// The item fills the whole screen from 0,0 at the canvas width and height. Mirroring is
        /// appended with "&amp;", which relies on RuntimeAddress always returning an address whose
        /// query already starts with target=; for example the hv variant adds
        /// "&amp;mirrorHorizontal=1&amp;mirrorVertical=1".
        /// </summary>
        private static IDictionary<string, object> CreateWebPage(CanvasPublication canvas, bool horizontal, bool vertical)
        {
            return new Dictionary<string, object>
            {
                { "$type", "SimHub.Plugins.OutputPlugins.GraphicalDash.Models.WebPageItem, SimHub.Plugins" },
                { "StartAddress", RuntimeAddress(canvas) + (horizontal ? "&mirrorHorizontal=1" : String.Empty) + (vertical ? "&mirrorVertical=1" : String.Empty) },
                { "AllowTransparency", true },
                { "ClickThrough", false },
                { "BackgroundColor", "#00000000" },
                { "BorderStyle", new Dictionary<string, object> { { "BorderColor", "#00000000" } } },
                { "Height", canvas.Height },
                { "Left", 0 },
                { "Top", 0 },
                { "Visible", true },
                { "Width", canvas.Width },
                { "Name", "ZALSALIO modular dashboard runtime" },
                { "RenderingSkip", 0 },
                { "MinimumRefreshIntervalMS", 16 }
            };
        }

        /// <summary>
        /// Two outcomes: an absolute http or https development URL has its query replaced by target
        /// and an optional apiOrigin; anything else, including a blank or unparsable value, gives
        /// the relative release path with target, the assembly version and the runtime hash.
        /// </summary>
        private static string RuntimeAddress(CanvasPublication canvas)
        {
            string development = DevelopmentAddress();
            Uri developmentUri;
            if (!String.IsNullOrWhiteSpace(development) &&
                Uri.TryCreate(development, UriKind.Absolute, out developmentUri) &&
                (developmentUri.Scheme == Uri.UriSchemeHttp || developmentUri.Scheme == Uri.UriSchemeHttps))
            {
                // A development launch points the dashboard at its own web service; carry the
                // recorded API origin when present, otherwise the service's own authority.
                string rawQuery = "target=" + Uri.EscapeDataString(canvas.Slug);
                // The apiOrigin value is matched only at the query start or after "&", then
                // decoded and re-encoded, so an already percent-encoded origin in the launch URL
                // is carried over in escaped form.
                Match apiOriginMatch = Regex.Match(developmentUri.Query, @"(?:^\?|&)apiOrigin=([^&]*)");
                string launchApiOrigin = apiOriginMatch.Success ? Uri.UnescapeDataString(apiOriginMatch.Groups[1].Value) : null;
                if (!String.IsNullOrWhiteSpace(launchApiOrigin))
                {
                    rawQuery += "&apiOrigin=" + Uri.EscapeDataString(launchApiOrigin);
                }
                else if (developmentUri.Query.Contains("zalsalioApiOrigin="))
                {
                    rawQuery += "&apiOrigin=" + Uri.EscapeDataString(developmentUri.GetLeftPart(UriPartial.Authority));
                }

                // All other parameters of the development URL's query are dropped; its scheme,
                // host, port and path are kept.
                return (new UriBuilder(developmentUri) { Query = rawQuery }).Uri.AbsoluteUri;
            }

            // When the runtime hash could not be read, the address ends with an empty runtime
            // value.
            return "/" + ZalsalioProductIdentity.DashboardWebDirectoryName + "/index.html?target=" + Uri.EscapeDataString(canvas.Slug) +
                "&version=" + typeof(ZalsalioDashboardWrapperPublisher).Assembly.GetName().Version +
                "&runtime=" + RuntimeBuildId.Value;
        }

        /// <summary>
        /// Returns trimmed text or empty, and empty selects the release address. The environment
        /// variable wins over the file; a failure reading the file is only logged as a warning, so
        /// it never stops publication.
        /// </summary>
        private static string DevelopmentAddress()
        {
            string environmentValue = Environment.GetEnvironmentVariable(DashboardDevelopmentUrlVariable);
            if (!String.IsNullOrWhiteSpace(environmentValue))
            {
                return environmentValue.Trim();
            }

            try
            {
                string file = Path.Combine(ZalsalioProductIdentity.PluginDataDirectory, DashboardDevelopmentUrlFile);
                return File.Exists(file) ? File.ReadAllText(file).Trim() : String.Empty;
            }
            catch (Exception error)
            {
                SimHub.Logging.Current.Warn("ZALSALIO dashboard development URL could not be read: " + error.Message);
                return String.Empty;
            }
        }

        /// <summary>
        /// Describes one screen, index 0, listed for in-game, idle and pit use, with the canvas
        /// width and height; the same dictionary shape serves both the embedded metadata and the
        /// sidecar file.
        /// </summary>
        private static IDictionary<string, object> CreateMetadata(string title, CanvasPublication canvas)
        {
            return new Dictionary<string, object>
            {
                { "SettingsBuilder", new Dictionary<string, object> { { "Settings", new object[0] }, { "IsEditMode", false }, { "Prefix", null } } },
                { "ScreenCount", 1 },
                { "InGameScreensIndexs", new int[] { 0 } },
                { "IdleScreensIndexs", new int[] { 0 } },
                { "MainPreviewIndex", 0 },
                { "IsOverlay", false },
                { "OverlaySizeWarning", false },
                { "MetadataVersion", 2 },
                { "EnableOnDashboardMessaging", true },
                { "PitScreensIndexs", new int[] { 0 } },
                { "PreferredTouchMode", 0 },
                { "SimHubVersion", "9.12.4" },
                { "Category", "iRacing" },
                { "Title", title },
                { "Description", "Reusable ZALSALIO dashboard published by ZALSALIO RenroTia." },
                { "Author", "ZALSALIO" },
                { "Width", canvas.Width },
                { "Height", canvas.Height },
                { "DashboardVersion", "3.0.0" }
            };
        }

        /// <summary>
        /// Deletes marked folders with the current prefix that were not written in this run (for
        /// example after a canvas is removed, disabled or given a new slug, its four old folders
        /// go), plus every marked folder with the legacy prefix. Folders without the marker are
        /// left alone.
        /// </summary>
        private static void RemoveRetiredWrappers(string dashboardRoot, ISet<string> activeDirectories)
        {
            foreach (string directory in Directory.GetDirectories(dashboardRoot, ZalsalioProductIdentity.WrapperDirectoryPrefix + "*"))
            {
                string fullPath = Path.GetFullPath(directory);
                if (!activeDirectories.Contains(fullPath) && File.Exists(Path.Combine(fullPath, ManagedMarkerName)))
                {
                    RemoveWrapperDirectory(fullPath);
                }
            }

            // Managed wrappers left under the legacy directory name are removed.
            foreach (string directory in Directory.GetDirectories(dashboardRoot, LegacyWrapperDirectoryPrefix + "*"))
            {
                string fullPath = Path.GetFullPath(directory);
                if (File.Exists(Path.Combine(fullPath, ManagedMarkerName)))
                {
                    RemoveWrapperDirectory(fullPath);
                }
            }
        }

        /// <summary>
        /// The .djson files are deleted first, then the folder and everything left in it is deleted
        /// recursively.
        /// </summary>
        private static void RemoveWrapperDirectory(string directory)
        {
            foreach (string file in Directory.GetFiles(directory, "*.djson"))
            {
                File.Delete(file);
            }

            Directory.Delete(directory, true);
        }

        /// <summary>
        /// The first 16 bytes of SHA-256 over "ZALSALIO:" plus the value become the Guid. The same
        /// input always gives the same Guid, while different slugs or mirroring give different
        /// ones.
        /// </summary>
        private static Guid StableGuid(string value)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] digest = sha256.ComputeHash(Encoding.UTF8.GetBytes("ZALSALIO:" + value));
                byte[] guid = new byte[16];
                Array.Copy(digest, guid, guid.Length);
                // Guid(byte[]) reads its first three fields little-endian, so the Guid's text form
                // does not list the digest bytes in their original order; the mapping is still
                // fixed, keeping ids stable.
                return new Guid(guid);
            }
        }

        /// <summary>
        /// Writes to path plus ".tmp", then moves it into place; when the target exists,
        /// File.Replace swaps it in and keeps the previous content as path plus ".backup", ignoring
        /// metadata merge errors.
        /// </summary>
        private static void WriteAtomic(string path, string contents)
        {
            string temporaryPath = path + ".tmp";
            // UTF-8 without a byte order mark.
            File.WriteAllText(temporaryPath, contents, new UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Replace(temporaryPath, path, path + ".backup", true);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }

        /// <summary>
        /// Null for a null source, a missing key or a value that is not a JSON object.
        /// </summary>
        private static IDictionary<string, object> MapValue(IDictionary<string, object> source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) ? value as IDictionary<string, object> : null;
        }

        /// <summary>
        /// Strings are excluded because a string is itself enumerable as characters; a null source,
        /// missing key or non-enumerable value yields an empty sequence.
        /// </summary>
        private static IEnumerable<object> Values(IDictionary<string, object> source, string key)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value is string)
            {
                return Enumerable.Empty<object>();
            }
            IEnumerable enumerable = value as IEnumerable;
            return enumerable == null ? Enumerable.Empty<object>() : enumerable.Cast<object>();
        }

        /// <summary>
        /// Returns -1 for a null source, a missing key, or any value Convert cannot turn into an
        /// int, including overflow. Numeric text such as "61" converts, and fractional numbers
        /// round to the nearest even integer, so 2.5 becomes 2.
        /// </summary>
        private static int IntegerValue(IDictionary<string, object> source, string key)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value))
            {
                return -1;
            }
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
            catch { return -1; }
        }

        /// <summary>
        /// Converts with the invariant culture, so 12 becomes "12"; a null source, missing key or
        /// JSON null yields empty text.
        /// </summary>
        private static string StringValue(IDictionary<string, object> source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? String.Empty : String.Empty;
        }

        /// <summary>
        /// Immutable result of ReadCanvas. A non-null Error marks it invalid, and invalid instances
        /// carry empty text, zero size and Enabled false.
        /// </summary>
        private sealed class CanvasPublication
        {
            internal CanvasPublication(string id, string name, string slug, int width, int height, bool enabled, string error)
            {
                Id = id;
                Name = name;
                Slug = slug;
                Width = width;
                Height = height;
                Enabled = enabled;
                Error = error;
            }

            internal string Id { get; private set; }
            internal string Name { get; private set; }
            internal string Slug { get; private set; }
            internal int Width { get; private set; }
            internal int Height { get; private set; }
            internal bool Enabled { get; private set; }
            internal string Error { get; private set; }

            internal static CanvasPublication Invalid(string error)
            {
                return new CanvasPublication(String.Empty, String.Empty, String.Empty, 0, 0, false, error);
            }
        }
    }

    /// <summary>
    /// Lease record whose fields are all settable; only IsValid interprets them, and the two
    /// mirroring flags are never checked there.
    /// </summary>
    internal sealed class ZalsalioLcdHandoffLease
    {
        public int Version { get; set; }
        public string LeaseId { get; set; }
        public string ScreenId { get; set; }
        public string DeviceInstanceId { get; set; }
        public int OwnerPid { get; set; }
        public string OwnerCreationTime { get; set; }
        public long ExpiresAtUnixMs { get; set; }
        public string CanvasId { get; set; }
        public int Rotation { get; set; }
        public bool MirrorHorizontal { get; set; }
        public bool MirrorVertical { get; set; }

        /// <summary>
        /// True only for Version 1, Guid-formatted LeaseId and DeviceInstanceId, a positive
        /// OwnerPid, an OwnerCreationTime that parses as a positive unsigned integer, and Rotation
        /// 0 or 180. ScreenId must be eight uppercase hex pairs joined by hyphens, or "simhub-"
        /// followed by DeviceInstanceId, the latter only with a CanvasId. A present CanvasId has 1
        /// to 128 lowercase letters, digits or hyphens, starting with a letter or digit. With now =
        /// 1000000, expiry must lie in 1000001..1060000, so a lease reaches at most sixty seconds
        /// ahead.
        /// </summary>
        internal bool IsValid(long now)
        {
            ulong ownerCreationTime;
            Guid guid;
            return Version == 1 &&
                Guid.TryParse(LeaseId, out guid) &&
                Guid.TryParse(DeviceInstanceId, out guid) &&
                OwnerPid > 0 &&
                ulong.TryParse(OwnerCreationTime, out ownerCreationTime) &&
                ownerCreationTime > 0 &&
                ScreenId != null &&
                (Regex.IsMatch(ScreenId, @"\A[0-9A-F]{2}(?:-[0-9A-F]{2}){7}\z") ||
                 (ScreenId == "simhub-" + DeviceInstanceId &&
                  CanvasId != null)) &&
                (Rotation == 0 || Rotation == 180) &&
                (CanvasId == null || Regex.IsMatch(CanvasId, @"\A[a-z0-9][a-z0-9-]{0,127}\z")) &&
                ExpiresAtUnixMs > now &&
                ExpiresAtUnixMs <= now + 60000L;
        }
    }

    /// <summary>
    /// Status record with defaults: a new instance reports Version 1, Phase "idle", an empty
    /// Message and no lease, screen or failure code.
    /// </summary>
    internal sealed class ZalsalioLcdHandoffStatus
    {
        public int Version { get; set; } = 1;
        public string LeaseId { get; set; }
        public string ScreenId { get; set; }
        public string Phase { get; set; } = "idle";
        public string FailureCode { get; set; }
        public string Message { get; set; } = "";
    }

}
