/*
 * Holds one process-wide pair of host runtime and host id, and answers feature questions about
 * host ids. set() stores the pair once and throws on a second call until Restart() clears its
 * guard flag; runtime, id and the IsRuntime* checks read that stored pair. Most other members are
 * pure switches over an Id argument and compare numeric values, so every alias in the Id enum gets
 * the same answer as the member it copies. GetPublicIdWithFamily turns a raw product string plus
 * an Id into a specific and a family display name, using IdToCadOfficialName for the family where
 * the string names no family of its own. Because the Id and Runtime enums chain numbers from
 * earlier members and share values between names, their order matters to every check here.
 */
using PellaTia;
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;

namespace vim
{
    /// <summary>
    /// All members are static, so a process holds one runtime and id pair at a time. Every
    /// capability query that takes an Id is decided by that argument, apart from
    /// IsNullOrEmptySheetArray, which also reads its ExportParams, and IsPluginEnabledPointCloud,
    /// which calls out for Autocad and Plant3d.
    /// </summary>
    public static class HostApp
    {
        /// <summary>
        /// Pairs a specific product display name with its family display name. As a positional
        /// record it compares by value, so two lookups of the same key give equal results.
        /// GetPublicId and GetFamilyName each return one field of it.
        /// </summary>
        public record CadPublicId(string Specific, string Family);

        /// <summary>
        /// Being a const, its value is copied into calling code at compile time, so callers in
        /// other assemblies keep the old value until they are rebuilt, and conditions on it are
        /// folded by the compiler.
        /// </summary>
        public const bool IsWindows = true;

        /// <summary>
        /// A plain mutable static, false until some caller assigns it; set() does not guard it and
        /// Restart() does not reset it.
        /// </summary>
        public static bool textureMax2048;
        /// <summary>
        /// Only set() writes this. Before set() runs it holds default(Runtime), which is 0, that is
        /// PC, so the runtime checks below already answer as for a PC host.
        /// </summary>
        public static Runtime runtime { get; private set; }

        /// <summary>
        /// Compares with ==, so any alias of 0 (Desktop, Native, Net, DLL and the rest) counts as
        /// PC and STAND_ALONE counts as Unity, while Web (3) does not. The id test removes
        /// ViewerMobile: with runtime Unity and id ViewerMobile this is false while the next
        /// property is true.
        /// </summary>
        public static bool IsRuntimePcOrUnity => (runtime == Runtime.PC || runtime == Runtime.Unity) && id != Id.ViewerMobile;
        /// <summary>
        /// Same runtime test without the ViewerMobile exclusion; the two properties differ only
        /// when id is ViewerMobile.
        /// </summary>
        public static bool IsRuntimePcOrUnityFullOrMobile => runtime == Runtime.PC || runtime == Runtime.Unity;
        /// <summary>
        /// Exact matches on iPhone (65) and IPad (9), not HasFlag, so a combined value such as
        /// iPhone | IPad (73) matches neither.
        /// </summary>
        public static bool IsRuntimeIOS => runtime == Runtime.iPhone || runtime == Runtime.IPad;
        /// <summary>
        /// Exact values only: the four mobile runtimes return true, and everything else, including
        /// Unknown, Web, Mac and every alias of PC, falls through to false.
        /// </summary>
        public static bool IsRuntimeIOSorAndroid {
            get {
                switch (runtime) {
                    case Runtime.AndroidPhone:
                    case Runtime.Android:
                    case Runtime.IPad:
                    case Runtime.iPhone:
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Settable at any time, outside the set() guard. It starts as
        /// default(NativeTextureFormat), which is DEFAULT (0), not UNKNOWN (-1).
        /// </summary>
        public static NativeTextureFormat nativeTextureFormat { get; set; }

        /// <summary>
        /// Written only by SetIL2CPP, which the once-only guard in set() does not cover and
        /// Restart() does not clear; it starts false.
        /// </summary>
        public static bool isIL2CPP { get; private set; }

        /// <summary>
        /// Written only by set(). Until then it reads Unknown (0), the default of Id; Undefined
        /// (-1) is never the starting value.
        /// </summary>
        public static Id id { get; private set; }

        /// <summary>
        /// The switch matches numeric values, so an alias takes the case of its value: REVIT and
        /// RVT hit the Revit case, RevizitoSP hits Editor, IFCLoader hits ImportOBJ and eTypeUnknow
        /// hits Unknown. Ids without a case, such as ImportFBX, ExportIFC or IFC (57), fall to
        /// ToString(). For a value shared by several names, such as ImportFBX and FBX, the language
        /// does not fix which name ToString() returns.
        /// </summary>
        public static string IdToString(Id _id)
        {
            switch (_id) {
                case Id.Unknown: return "Unknown application";
                case Id.Viewer: return "Evvirel Viewer";
                case Id.ViewerMobile: return "Evvirel Viewer Mobile";
                case Id.Editor: return "Evvirel Editor";
                case Id.Clouder: return "Clouder";
                case Id.EvvirelMarkers: return "Evvirel Issue Tracker";
                case Id.Revit: return "Evvirel Plugin for Revit";
                case Id.Autocad: return "Evvirel Plugin for AutoCAD";
                case Id.Plant3d: return "Evvirel Plugin for Plant3D";
                case Id.Navisworks:
                // NavisworksClashes gets the same text as Navisworks, so the two ids cannot be
                // told apart by this string.
                case Id.NavisworksClashes: return "Evvirel Plugin for Navisworks";
                case Id.Archicad: return "Evvirel Plugin for Archicad";
                case Id.DorviLin: return "Evvirel Service";
                case Id.BribeRo: return "Evvirel Service GUI";
                case Id.WelraRio: return "Evvirel Export Handler";
                case Id.Tekla: return "Evvirel Plugin for Tekla";
                case Id.ImportOBJ: return "Evvirel Export OBJ plugin";
                case Id.Inventor: return "Evvirel Export for Inventor";
                case Id.ImportGLTF: return "Import GLTF";
                // nameof is resolved by the compiler to the fixed text ImportRVM, whereas
                // ToString() on value 24 could come out as either of the two names that share it.
                case Id.ImportRVM: return nameof(Id.ImportRVM); // not its alias RVM
                case Id.Rhino: return "Evvirel Export for Rhino";
                case Id.VectorWorks: return "Evvirel Export for VectorWorks";
                case Id.Bentley: return "Evvirel Export for Bentley Microstation";
                case Id.Sketchup: return "Evvirel Export for SketchUp";
                default: return _id.ToString();
            }
        }

        /// <summary>
        /// Only the twelve listed ids get a name from Resources, with Navisworks and
        /// NavisworksClashes sharing one entry. Importers, viewers and services fall to ToString(),
        /// so ImportIFC yields its enum name. GetPublicIdWithFamily uses this for the family half
        /// of many results and for both halves when the product string is null.
        /// </summary>
        public static string IdToCadOfficialName(Id _id)
        {
            switch (_id) {
                case Id.Archicad: return Resources.AuthoringToolType_Archicad;
                case Id.Autocad: return Resources.AuthoringToolType_AutoCad;
                case Id.Bentley: return Resources.AuthoringToolType_BentleyConnect;
                case Id.Inventor: return Resources.AuthoringToolType_Inventor;
                case Id.Navisworks:
                case Id.NavisworksClashes: return Resources.AuthoringToolType_Navisworks;
                case Id.Plant3d: return Resources.AuthoringToolType_Plant3d;
                case Id.Revit: return Resources.AuthoringToolType_Revit;
                case Id.Rhino: return Resources.AuthoringToolType_Rhino;
                case Id.Sketchup: return Resources.AuthoringToolType_SketchUp;
                case Id.Tekla: return Resources.AuthoringToolType_Tekla;
                case Id.VectorWorks: return Resources.AuthoringToolType_Vectorworks;
                default: return _id.ToString();
            }
        }

        /// <summary>
        /// Unlike IsPluginOrImporter, this also counts WelraRio. Moving a caller to
        /// the newer method changes the answer for that id.
        /// </summary>
        [Obsolete("Prefer IsPluginOrImporter instead")]
        public static bool IdIsPlugin(Id id) => IsPluginOrImporter(id) || id == Id.WelraRio;

        /// <summary>
        /// True for 19 ids: twelve host plug-ins plus the seven Import* ids, which are the same
        /// seven that IsImportPlugin lists, so a new importer has to be added to both switches.
        /// Aliases follow their value: FBX and IFCLoader answer true, but IFC (57) and ExportIFC
        /// (19) are distinct values and answer false. WelraRio, Console and the viewer, editor and
        /// service ids all get false here.
        /// </summary>
        public static bool IsPluginOrImporter(Id id)
        {
            switch (id) {
                case Id.Revit: // plugin
                case Id.Autocad: // plugin
                case Id.Navisworks: // plugin
                case Id.NavisworksClashes: // plugin
                case Id.Archicad: // plugin
                case Id.Sketchup: // plugin
                case Id.ImportFBX: // importer
                case Id.ImportIFC: // importer
                case Id.Rhino: // plugin
                case Id.Tekla: // plugin
                case Id.ImportOBJ: // importer
                case Id.Inventor: // plugin
                case Id.VectorWorks: // plugin
                case Id.Bentley: // plugin
                case Id.ImportRVM: // importer
                case Id.Import12d: // importer
                case Id.ImportSVF: // importer
                case Id.ImportGLTF: // importer
                case Id.Plant3d: // plugin
                    return true; // yes, it's plugin or importer
            }
            return false;
        }

        /// <summary>
        /// Archicad and Tekla only; ARCHICAD, ARCHI and TEKLA share those values and also pass.
        /// </summary>
        public static bool IsPluginSupportExportViaIFC(Id id)
        {
            switch (id) {
                case Id.Archicad:
                case Id.Tekla:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// == compares underlying values, so TEKLA is true as well, while TeklaPower (43) is a
        /// separate value and is false.
        /// </summary>
        public static bool IsPluginSupportAdditionalPropertySets(Id id) => id == Id.Tekla;

        /// <summary>
        /// Lists the same eight ids as IsPluginSupportSheetCoordinates, but as a separate switch,
        /// so editing one list leaves the other unchanged. IsNullOrEmptySheetArray inspects sheet
        /// lists for exactly these eight ids.
        /// </summary>
        public static bool IsPluginSupportSheets(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Autocad:
                case Id.Archicad:
                case Id.Tekla:
                case Id.Inventor:
                case Id.VectorWorks:
                case Id.Bentley:
                case Id.Plant3d:
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Only value 29 passes, which is Plant3d and its alias plant3d.
        /// </summary>
        public static bool IsSupportSelect3dModels(Id id)
        {
            if (id == Id.Plant3d)
                return true;
            return false;
        }

        /// <summary>
        /// Same eight ids as IsPluginSupportSheets; IsSheetsSupportExportSheetCoordinatesOnly
        /// narrows this set to Revit, Archicad and VectorWorks.
        /// </summary>
        public static bool IsPluginSupportSheetCoordinates(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Autocad:
                case Id.Archicad:
                case Id.Tekla:
                case Id.Inventor:
                case Id.VectorWorks:
                case Id.Bentley:
                case Id.Plant3d:
                    return true;
            }
            return false;
        }

        public static bool IsPluginSupportSheetsDwf(Id id)
        {
            if (id == Id.Revit)
                return true;
            return false;
        }

        /// <summary>
        /// Nine ids. Compared with IsPluginSupportSheets it adds Navisworks, NavisworksClashes and
        /// Rhino and drops Autocad and Plant3d.
        /// </summary>
        public static bool IsPluginSupportViewpoints(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.Archicad:
                case Id.Rhino:
                case Id.Tekla:
                case Id.Inventor:
                case Id.VectorWorks:
                case Id.Bentley:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Revit, Archicad and Bentley; IsPluginSupportAreas keeps only Revit of these three.
        /// </summary>
        public static bool IsPluginSupportRooms(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Archicad:
                case Id.Bentley:
                    return true;
            }
            return false;
        }

        public static bool IsPluginSupportAreas(Id id)
        {
            if (id == Id.Revit)
                return true;
            return false;
        }

        /// <summary>
        /// Five ids: Revit, Archicad, Tekla, VectorWorks and Bentley, each of them also true in
        /// IsPluginSupportSheets.
        /// </summary>
        public static bool IsPluginSupportGrids(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Archicad:
                case Id.Tekla:
                case Id.VectorWorks:
                case Id.Bentley:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rhino and Bentley only; every other id, importers included, is false.
        /// </summary>
        public static bool IsPluginSupporTriangulationQuality(Id id)
        {
            switch (id) {
                case Id.Rhino:
                case Id.Bentley:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The attribute has no error flag, so existing callers still compile with a warning and
        /// get true for Revit and both Navisworks ids.
        /// </summary>
        [Obsolete("Currently unused, because levels exported by default")]
        public static bool IsPluginSupportLevels(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Autocad, both Navisworks ids, all seven importers and Plant3d, eleven in all; Revit is
        /// not among them and gets false.
        /// </summary>
        public static bool IsPluginSupportSkipUnchangedModels(Id id)
        {
            switch (id) {
                case Id.Autocad:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.ImportFBX:
                case Id.ImportIFC:
                case Id.ImportOBJ:
                case Id.ImportRVM:
                case Id.Import12d:
                case Id.ImportSVF:
                case Id.ImportGLTF:
                case Id.Plant3d:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Revit and the two Navisworks ids, so IsSameCadId-equal ids always agree here.
        /// </summary>
        public static bool IsPluginSupportModelFileReachableCheck(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                    return true;
            }
            return false;
        }

        public static bool IsPluginSupportPhases(Id id)
        {
            if (id == Id.Revit)
                return true;
            return false;
        }

        /// <summary>
        /// Eight ids mixing plug-ins and three importers (FBX, OBJ, GLTF); ImportIFC, ImportRVM,
        /// Import12d and ImportSVF are false.
        /// </summary>
        public static bool IsPluginSupportRenderAppearence(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Autocad:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.ImportFBX:
                case Id.ImportOBJ:
                case Id.ImportGLTF:
                case Id.Plant3d:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Works by exclusion. The importer test runs first and returns false for all seven Import*
        /// ids, then four plug-ins are turned off, and every other id, including Unknown, Viewer,
        /// the service ids and any number with no member, falls through to true. Worked case: Revit
        /// passes both tests and returns true, ImportIFC stops at the first test, Plant3d stops at
        /// the switch.
        /// </summary>
        public static bool IsPluginSupportExportViewSelection(Id id)
        {
            if (IsImportPlugin(id))
                return false;

            switch (id) {
                case Id.Autocad:
                case Id.Archicad:
                case Id.Sketchup:
                case Id.Plant3d:
                    return false; // don't support
            }

            return true; // support
        }

        /// <summary>
        /// Navisworks, NavisworksClashes and Rhino; each of these also passes
        /// IsPluginSupportExportViewSelection, since none is an importer or in its exclusion list.
        /// </summary>
        public static bool IsPluginAlwaysNeedExportViewSelection(Id id)
        {
            switch (id) {
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.Rhino: return true;
            }
            return false; // not
        }

        /// <summary>
        /// The same seven ids that get more than Origin from PluginPositioningEnum; every other id
        /// gets false here and Origin alone there.
        /// </summary>
        public static bool IsPluginSupportPositioning(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Autocad:
                case Id.Archicad:
                case Id.ImportIFC:
                case Id.Tekla:
                case Id.VectorWorks:
                case Id.Plant3d:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tekla only, which is also in IsPluginSupportPositioning; TEKLA shares its value and
        /// passes too.
        /// </summary>
        public static bool IsPluginSupportCustomPositioning(Id appId)
        {
            switch (appId) {
                case Id.Tekla:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True for exactly the twelve plug-in ids of IsPluginOrImporter, so for any id this
        /// matches IsPluginOrImporter(id) &amp;&amp; !IsImportPlugin(id).
        /// </summary>
        public static bool IsPluginSupportSwitchbackLink(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Autocad:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.Archicad:
                case Id.Sketchup:
                case Id.Rhino:
                case Id.Tekla:
                case Id.Inventor:
                case Id.VectorWorks:
                case Id.Bentley:
                case Id.Plant3d:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// An id may pass both this and IsPluginSupportNewLines: every id listed here is also
        /// listed there, and the newer list adds Revit and Bentley.
        /// </summary>
        public static bool IsPluginSupportOldLines(Id id)
        {
            switch (id) {
                case Id.Autocad:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.ImportIFC:
                case Id.Tekla:
                case Id.ImportRVM:
                case Id.Import12d:
                case Id.Plant3d:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Ten ids: the eight of IsPluginSupportOldLines plus Revit and Bentley.
        /// </summary>
        public static bool IsPluginSupportNewLines(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Autocad:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.ImportIFC:
                case Id.Tekla:
                case Id.Bentley:
                case Id.ImportRVM:
                case Id.Import12d:
                case Id.Plant3d:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Each of these four ids is also true in both line-support checks above.
        /// </summary>
        public static bool IsPluginAlwaysExportLines(Id id)
        {
            switch (id) {
                case Id.ImportIFC:
                case Id.Tekla:
                case Id.ImportRVM:
                case Id.Import12d:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Archicad only; ARCHICAD and ARCHI share its value.
        /// </summary>
        public static bool IsPluginSupportUserProperties(Id id)
        {
            if (id == Id.Archicad)
                return true;
            return false;
        }

        public static bool IsPluginSupportSuppressionOfModelErrors(Id id)
        {
            if (id == Id.Revit)
                return true;
            return false;
        }

        /// <summary>
        /// Builds a fresh array on each call, so a caller that changes it does not affect the next
        /// call. Origin is in every result and comes last except for Revit, where ProjectBase
        /// follows it; an id with no case gets Origin alone. Worked case: Plant3d shares the
        /// Autocad branch and gets GeoLocation then Origin.
        /// </summary>
        public static IEnumerable<PositioningType> PluginPositioningEnum(Id id)
        {
            switch (id) {
                case Id.Archicad:
                    return new[] { PositioningType.SurveyPoint, PositioningType.Origin };
                case Id.Autocad:
                case Id.Plant3d:
                    return new[] { PositioningType.GeoLocation, PositioningType.Origin };
                case Id.Tekla:
                    return new[] { PositioningType.BasePoint, PositioningType.Origin };
                case Id.ImportIFC:
                    return new[] { PositioningType.SiteLocation, PositioningType.Origin };
                case Id.VectorWorks:
                    return new[] { PositioningType.UserOrigin, PositioningType.Origin };
                case Id.Revit:
                    return new []{ PositioningType.SharedCoordinates, PositioningType.Origin, PositioningType.ProjectBase };
            }
            return new[] { PositioningType.Origin };
        }

        /// <summary>
        /// Editor and BribeRo; RevizitoSP is an alias of Editor and passes too.
        /// </summary>
        public static bool IsSceneProcessor(Id id)
        {
            switch (id) {
                case Id.Editor:
                case Id.BribeRo:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The seven Import* values. FBX and IFCLoader are aliases and pass, while IFC (57) and
        /// ExportIFC (19) are other values and fail.
        /// </summary>
        public static bool IsImportPlugin(Id id)
        {
            switch (id) {
                case Id.ImportFBX:
                case Id.ImportIFC:
                case Id.ImportOBJ:
                case Id.ImportRVM:
                case Id.Import12d:
                case Id.ImportSVF:
                case Id.ImportGLTF:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Thirteen ids: all seven importers plus Revit, Autocad, both Navisworks ids, Plant3d and
        /// Bentley. Archicad, Sketchup, Rhino, Tekla, Inventor and VectorWorks are the plug-ins
        /// left out.
        /// </summary>
        public static bool IsPluginSupportScheduling(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Autocad:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.ImportFBX:
                case Id.ImportIFC:
                case Id.ImportOBJ:
                case Id.Plant3d:
                case Id.Bentley:
                case Id.ImportRVM:
                case Id.Import12d:
                case Id.ImportSVF:
                case Id.ImportGLTF:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// FBX and OBJ importers only; IsPluginSupportUnitsSettings keeps only ImportOBJ of these.
        /// </summary>
        public static bool IsPluginSupportCoordSettings(Id id)
        {
            switch (id) {
                case Id.ImportFBX:
                case Id.ImportOBJ:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// ImportOBJ and its alias IFCLoader, value 20.
        /// </summary>
        public static bool IsPluginSupportUnitsSettings(Id id) => id == Id.ImportOBJ;

        /// <summary>
        /// ImportFBX and its alias FBX, value 13.
        /// </summary>
        public static bool IsSupportEfHiResTextures(Id id)
        {
            switch (id) {
                case Id.ImportFBX:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Seven ids. IsPluginEnabledPointCloud covers these and more, but answers for Autocad and
        /// Plant3d through a call instead of a constant.
        /// </summary>
        public static bool IsPluginSupportPointCloud(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.Archicad:
                case Id.Bentley:
                case Id.Autocad:
                case Id.Plant3d:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// This is wider than IsPluginSupportPointCloud: ImportIFC, ImportOBJ and
        /// WelraRio are enabled here without being listed there.
        /// </summary>
        public static bool IsPluginEnabledPointCloud(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.Archicad:
                case Id.ImportIFC:
                case Id.WelraRio:
                case Id.ImportOBJ:
                case Id.Bentley:
                    return true;
                case Id.Autocad:
                case Id.Plant3d:
                    // For Autocad and Plant3d the result is whatever
                    // ralveto.Utils.PointCloud.IsPointCloudExt returns for the fixed argument
                    // .rcp; every other id in this switch is a constant answer.
                    return ralveto.Utils.PointCloud.IsPointCloudExt(@".rcp");
            }
            return false;
        }

        /// <summary>
        /// Six ids: Revit, Autocad, both Navisworks ids, Bentley and Plant3d.
        /// </summary>
        public static bool IsPluginSupportLinksMerge(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Autocad:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.Bentley:
                case Id.Plant3d:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Delegates wholly to IsImportPlugin, so the two always agree; IsPluginSupportScheduling
        /// covers a wider set that includes six plug-ins.
        /// </summary>
        public static bool IsPluginSupportMultiScheduling(Id cadId) => IsImportPlugin(cadId);

        public static bool IsPluginSupportLanguages(Id id)
        {
            if (id == Id.Revit)
                return true;
            return false;
        }

        /// <summary>
        /// ImportGLTF only. Id.Console (16) is a different value and gets false.
        /// </summary>
        public static bool IsPluginRunningAsConsole(Id id)
        {
            switch (id) {
                case Id.ImportGLTF:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// This and the next six IsSheetsSupport* methods each test for Revit alone by value 7, so
        /// REVIT, RVT and eTypeRevit pass while REVIT_MASSING_ADSK (72) does not.
        /// </summary>
        public static bool IsSheetsSupportImage(Id id)
        {
            if (id == Id.Revit)
                return true;
            return false;
        }

        public static bool IsSheetsSupportCategory(Id id)
        {
            if (id == Id.Revit)
                return true;
            return false;
        }

        public static bool IsSheetsSupportExportFormat(Id id)
        {
            if (id == Id.Revit)
                return true;
            return false;
        }

        public static bool IsSheetsSupportMatch(Id id)
        {
            if (id == Id.Revit)
                return true;
            return false;
        }

        public static bool IsSheetsSupportOverwriteMatchingName(Id id)
        {
            if (id == Id.Revit)
                return true;
            return false;
        }

        public static bool IsSheetsSupportMultithreadedExport(Id id)
        {
            if (id == Id.Revit)
                return true;
            return false;
        }

        public static bool IsSheetsSupportProceedLinkedDocuments(Id id)
        {
            if (id == Id.Revit)
                return true;
            return false;
        }

        /// <summary>
        /// Revit, Archicad and VectorWorks, the same three ids as IsSheetsSupportExpand.
        /// </summary>
        public static bool IsSheetsSupportExportSheetCoordinatesOnly(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Archicad:
                case Id.VectorWorks:
                    return true;
            }
            return false;
        }

        public static bool IsSheetsSupportExpand(Id id)
        {
            switch (id) {
                case Id.Revit:
                case Id.Archicad:
                case Id.VectorWorks:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Inventor only, one of the eight ids of IsPluginSupportSheets.
        /// </summary>
        public static bool IsSheetsSupportSupportAdditionalFiles(Id id)
        {
            if (id == Id.Inventor)
               return true;
            return false;
        }

        public static bool IsCadUsingWorksets(Id id)
        {
            if (id == Id.Revit)
                return true;
            return false;
        }

        /// <summary>
        /// Autocad and Plant3d, plus every alias of them (AutoCAD, autocad, ACAD, AUTOCAD,
        /// eTypeAcad, plant3d). These two ids share a branch in PluginPositioningEnum and in
        /// IsPluginEnabledPointCloud too.
        /// </summary>
        public static bool IsAutoCadFamily(Id id)
        {
            switch (id) {
                case Id.Autocad:
                case Id.Plant3d:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the sheet list to inspect by id: Revit and Plant3d use int_sheets; Archicad,
        /// Tekla, Inventor, VectorWorks and Bentley use string_sheets; Autocad counts as empty only
        /// when both lists are null or empty. Any other id returns false without reading
        /// exportParams, which must be non-null for the listed ids. Worked case: Autocad with
        /// int_sheets empty and string_sheets holding one name gives true &amp;&amp; false, which
        /// is false.
        /// </summary>
        public static bool IsNullOrEmptySheetArray(Id id, ExportParams exportParams)
        {
            switch (id) {
                case Id.Revit:
                case Id.Plant3d:
                    return exportParams.int_sheets == null || !exportParams.int_sheets.Any();
                case Id.Archicad:
                case Id.Tekla:
                case Id.Inventor:
                case Id.VectorWorks:
                case Id.Bentley:
                    return exportParams.string_sheets == null || !exportParams.string_sheets.Any();
                case Id.Autocad:
                    return (exportParams.int_sheets == null || !exportParams.int_sheets.Any()) && (exportParams.string_sheets == null || !exportParams.string_sheets.Any());
            }
            return false;
        }

        /// <summary>
        /// Inverted default: seven ids return false and every other id, including Unknown and all
        /// importers except ImportIFC, returns true.
        /// </summary>
        public static bool ShouldIgnoreExtensionForCad(Id id) {
            switch (id)
            {
                case Id.Revit:
                case Id.Autocad:
                case Id.Navisworks:
                case Id.NavisworksClashes:
                case Id.Archicad:
                case Id.ImportIFC:
                case Id.VectorWorks:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Equals on an enum compares values, so aliases match: (RVT, Revit) is true by the first
        /// check and (NAVIS, NavisworksClashes) by the second. Navisworks and NavisworksClashes are
        /// the only distinct values treated as one; AutodeskNavisworks (47), NavisworksWorker (33)
        /// and NAVIS2024 (55) match only themselves.
        /// </summary>
        public static bool IsSameCadId(Id left, Id right) {
            if (left.Equals(right)) {
                return true;
            }

            if (left == Id.Navisworks || left == Id.NavisworksClashes) {
                if (right == Id.Navisworks || right == Id.NavisworksClashes) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Revit 650, Inventor 450 and every other id 400, whether or not that id supports sheets
        /// at all.
        /// </summary>
        public static int SheetsWindowWidth(Id id)
        {
            switch (id) {
                case Id.Revit: return 650;
                case Id.Inventor: return 450;
            }
            return 400;
        }

        /// <summary>
        /// Once-only initialiser: the first call sets isInited, stores both values and logs them. A
        /// second call throws ApplicationException before changing anything, so runtime and id keep
        /// their first values until Restart() opens the guard again. The flag is set before the
        /// stores, so if Log.Write throws, the flag and both values are already in place.
        /// </summary>
        public static void set(HostApp.Runtime _runtime, HostApp.Id _id)
        {
            if (isInited) {
                throw new ApplicationException("Reinitialize HostApp");
            }
            isInited = true;
            runtime = _runtime;
            id = _id;
            Log.Write("Runtime:{0}, Id:{1}", _runtime, _id);
        }

        /// <summary>
        /// Not bound by the set() guard: it can run any number of times, before or after set().
        /// </summary>
        public static void SetIL2CPP(bool il2cpp) => isIL2CPP = il2cpp;

        /// <summary>
        /// Clears only the guard flag. runtime and id keep their old values until the next set()
        /// replaces them, so in between the IsRuntime* checks still answer for the previous pair.
        /// </summary>
        public static void Restart() => isInited = false;

        /// <summary>
        /// False until set() runs; only set() and Restart() write it.
        /// </summary>
        static bool isInited;

        /// <summary>
        /// Builds the whole pair and keeps Specific; calling this and GetFamilyName for one input
        /// runs the same lookup twice.
        /// </summary>
        public static string GetPublicId(string cadFullId, Id cadId)
            => GetPublicIdWithFamily(cadFullId, cadId).Specific;
        
        public static string GetFamilyName(string cadFullId, Id cadId)
            => GetPublicIdWithFamily(cadFullId, cadId).Family;

        /// <summary>
        /// The null case is matched before default, so default never calls ToLower() on null. Exact
        /// cases compare strings ordinally and case-sensitively, and in those branches the family
        /// comes from the case itself, not from cadId; only the null case and the final fallback
        /// read cadId. Worked case: null with Id.Tekla gives Tekla's official name in both fields.
        /// </summary>
        public static CadPublicId GetPublicIdWithFamily(string cadFullId, Id cadId)
        {
            switch (cadFullId)
            {
                case null:
                    return new CadPublicId(IdToCadOfficialName(cadId), IdToCadOfficialName(cadId));

                // Each Revit and Navisworks key fills Family from IdToCadOfficialName of a fixed
                // id, so a Navisworks key passed together with Id.Revit still reports the
                // Navisworks family.
                case "Autodesk Revit 2019":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Revit2019, IdToCadOfficialName(Id.Revit));
                case "Autodesk Revit 2020":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Revit2020, IdToCadOfficialName(Id.Revit));
                case "Autodesk Revit 2021":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Revit2021, IdToCadOfficialName(Id.Revit));
                case "Autodesk Revit 2022":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Revit2022, IdToCadOfficialName(Id.Revit));
                case "Autodesk Revit 2023":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Revit2023, IdToCadOfficialName(Id.Revit));
                case "Autodesk Revit 2024":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Revit2024, IdToCadOfficialName(Id.Revit));
                case "Autodesk Revit 2025":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Revit2025, IdToCadOfficialName(Id.Revit));
                case "Autodesk Revit 2026":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Revit2026, IdToCadOfficialName(Id.Revit));
                
                
                case "Autodesk Navisworks Manage 2019":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_NavisworksManage2019, IdToCadOfficialName(Id.Navisworks));
                case "Autodesk Navisworks Manage 2020":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_NavisworksManage2020, IdToCadOfficialName(Id.Navisworks));
                case "Autodesk Navisworks Manage 2021":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_NavisworksManage2021, IdToCadOfficialName(Id.Navisworks));
                case "Autodesk Navisworks Manage 2022":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_NavisworksManage2022, IdToCadOfficialName(Id.Navisworks));
                case "Autodesk Navisworks Manage 2023":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_NavisworksManage2023, IdToCadOfficialName(Id.Navisworks));
                case "Autodesk Navisworks Manage 2024":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_NavisworksManage2024, IdToCadOfficialName(Id.Navisworks));
                case "Autodesk Navisworks Manage 2025":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_NavisworksManage2025, IdToCadOfficialName(Id.Navisworks));
                case "Autodesk Navisworks Manage 2026":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_NavisworksManage2026, IdToCadOfficialName(Id.Navisworks));
                
                
                // The Simulate keys share the Navisworks family with the Manage keys; only the
                // specific resource differs.
                case "Autodesk Navisworks Simulate 2019":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_NavisworksSimulate2019, IdToCadOfficialName(Id.Navisworks));
                case "Autodesk Navisworks Simulate 2020":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_NavisworksSimulate2020, IdToCadOfficialName(Id.Navisworks));
                case "Autodesk Navisworks Simulate 2021":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_NavisworksSimulate2021, IdToCadOfficialName(Id.Navisworks));
                case "Autodesk Navisworks Simulate 2022":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_NavisworksSimulate2022, IdToCadOfficialName(Id.Navisworks));
                case "Autodesk Navisworks Simulate 2023":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_NavisworksSimulate2023, IdToCadOfficialName(Id.Navisworks));
                case "Autodesk Navisworks Simulate 2024":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_NavisworksSimulate2024, IdToCadOfficialName(Id.Navisworks));
                case "Autodesk Navisworks Simulate 2025":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_NavisworksSimulate2025, IdToCadOfficialName(Id.Navisworks));
                case "Autodesk Navisworks Simulate 2026":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_NavisworksSimulate2026, IdToCadOfficialName(Id.Navisworks));
                
                // Each version prefix appears bare and, from 23.1s on, with a trailing product
                // word; both spellings of one prefix map to the same Specific resource. A string
                // with extra spaces or another suffix misses every case and reaches the default
                // branch, where it becomes its own specific name.
                case "AutoCAD 23.0s (LMS Tech)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCad2019, IdToCadOfficialName(Id.Autocad));
                case "AutoCAD 23.1s (LMS Tech)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCad2020, IdToCadOfficialName(Id.Autocad));
                case "AutoCAD 24.0s (LMS Tech)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCad2021, IdToCadOfficialName(Id.Autocad));
                case "AutoCAD 24.1s (LMS Tech)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCad2022, IdToCadOfficialName(Id.Autocad));
                case "AutoCAD 24.2s (LMS Tech)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCad2023, IdToCadOfficialName(Id.Autocad));
                case "AutoCAD 24.3s (LMS Tech)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCad2024, IdToCadOfficialName(Id.Autocad));
                case "AutoCAD 25.0s (LMS Tech)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCad2025, IdToCadOfficialName(Id.Autocad));
                case "AutoCAD 25.1s (LMS Tech)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCad2026, IdToCadOfficialName(Id.Autocad));
                
                case "AutoCAD 23.1s (LMS Tech) AutoCAD":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCad2020, IdToCadOfficialName(Id.Autocad));
                case "AutoCAD 24.0s (LMS Tech) AutoCAD":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCad2021, IdToCadOfficialName(Id.Autocad));
                case "AutoCAD 24.1s (LMS Tech) AutoCAD":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCad2022, IdToCadOfficialName(Id.Autocad));
                case "AutoCAD 24.2s (LMS Tech) AutoCAD":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCad2023, IdToCadOfficialName(Id.Autocad));
                case "AutoCAD 24.3s (LMS Tech) AutoCAD":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCad2024, IdToCadOfficialName(Id.Autocad));
                case "AutoCAD 25.0s (LMS Tech) AutoCAD":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCad2025, IdToCadOfficialName(Id.Autocad));
                case "AutoCAD 25.1s (LMS Tech) AutoCAD":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCad2026, IdToCadOfficialName(Id.Autocad));
                
                // For Plant3d and each family below, the parenthesised-suffix keys run from 23.0s
                // to 24.3s, while the keys with a bare suffix word run from 23.1s to 25.1s; a
                // 25.0s string with the parenthesised suffix therefore reaches the default branch.
                case "AutoCAD 23.0s (LMS Tech) (Plant 3D)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Plant3d2019, IdToCadOfficialName(Id.Plant3d));
                case "AutoCAD 23.1s (LMS Tech) (Plant 3D)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Plant3d2020, IdToCadOfficialName(Id.Plant3d));
                case "AutoCAD 24.0s (LMS Tech) (Plant 3D)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Plant3d2021, IdToCadOfficialName(Id.Plant3d));
                case "AutoCAD 24.1s (LMS Tech) (Plant 3D)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Plant3d2022, IdToCadOfficialName(Id.Plant3d));
                case "AutoCAD 24.2s (LMS Tech) (Plant 3D)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Plant3d2023, IdToCadOfficialName(Id.Plant3d));
                case "AutoCAD 24.3s (LMS Tech) (Plant 3D)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Plant3d2024, IdToCadOfficialName(Id.Plant3d));
                
                case "AutoCAD 23.1s (LMS Tech) Plant3D":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Plant3d2020, IdToCadOfficialName(Id.Plant3d));
                case "AutoCAD 24.0s (LMS Tech) Plant3D":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Plant3d2021, IdToCadOfficialName(Id.Plant3d));
                case "AutoCAD 24.1s (LMS Tech) Plant3D":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Plant3d2022, IdToCadOfficialName(Id.Plant3d));
                case "AutoCAD 24.2s (LMS Tech) Plant3D":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Plant3d2023, IdToCadOfficialName(Id.Plant3d));
                case "AutoCAD 24.3s (LMS Tech) Plant3D":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Plant3d2024, IdToCadOfficialName(Id.Plant3d));
                case "AutoCAD 25.0s (LMS Tech) Plant3D":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Plant3d2025, IdToCadOfficialName(Id.Plant3d));
                case "AutoCAD 25.1s (LMS Tech) Plant3D":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Plant3d2026, IdToCadOfficialName(Id.Plant3d));
                
                // From here on the families have no Id of their own, so Family comes from a
                // dedicated Family resource instead of IdToCadOfficialName, and cadId stays
                // unused.
                case "AutoCAD 23.0s (LMS Tech) (Advance Steel)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AdvanceSteel2019, Resources.AuthoringToolName_Family_AdvanceSteel);
                case "AutoCAD 23.1s (LMS Tech) (Advance Steel)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AdvanceSteel2020, Resources.AuthoringToolName_Family_AdvanceSteel);
                case "AutoCAD 24.0s (LMS Tech) (Advance Steel)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AdvanceSteel2021, Resources.AuthoringToolName_Family_AdvanceSteel);
                case "AutoCAD 24.1s (LMS Tech) (Advance Steel)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AdvanceSteel2022, Resources.AuthoringToolName_Family_AdvanceSteel);
                case "AutoCAD 24.2s (LMS Tech) (Advance Steel)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AdvanceSteel2023, Resources.AuthoringToolName_Family_AdvanceSteel);
                case "AutoCAD 24.3s (LMS Tech) (Advance Steel)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AdvanceSteel2024, Resources.AuthoringToolName_Family_AdvanceSteel);

                case "AutoCAD 23.1s (LMS Tech) AdvanceSteel":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AdvanceSteel2020, Resources.AuthoringToolName_Family_AdvanceSteel);
                case "AutoCAD 24.0s (LMS Tech) AdvanceSteel":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AdvanceSteel2021, Resources.AuthoringToolName_Family_AdvanceSteel);
                case "AutoCAD 24.1s (LMS Tech) AdvanceSteel":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AdvanceSteel2022, Resources.AuthoringToolName_Family_AdvanceSteel);
                case "AutoCAD 24.2s (LMS Tech) AdvanceSteel":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AdvanceSteel2023, Resources.AuthoringToolName_Family_AdvanceSteel);
                case "AutoCAD 24.3s (LMS Tech) AdvanceSteel":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AdvanceSteel2024, Resources.AuthoringToolName_Family_AdvanceSteel);
                case "AutoCAD 25.0s (LMS Tech) AdvanceSteel":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AdvanceSteel2025, Resources.AuthoringToolName_Family_AdvanceSteel);
                case "AutoCAD 25.1s (LMS Tech) AdvanceSteel":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AdvanceSteel2026, Resources.AuthoringToolName_Family_AdvanceSteel);

                case "AutoCAD 23.0s (LMS Tech) (Architecture)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadArchitecture2019, Resources.AuthoringToolName_Family_AutoCadArchitecture);
                case "AutoCAD 23.1s (LMS Tech) (Architecture)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadArchitecture2020, Resources.AuthoringToolName_Family_AutoCadArchitecture);
                case "AutoCAD 24.0s (LMS Tech) (Architecture)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadArchitecture2021, Resources.AuthoringToolName_Family_AutoCadArchitecture);
                case "AutoCAD 24.1s (LMS Tech) (Architecture)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadArchitecture2022, Resources.AuthoringToolName_Family_AutoCadArchitecture);
                case "AutoCAD 24.2s (LMS Tech) (Architecture)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadArchitecture2023, Resources.AuthoringToolName_Family_AutoCadArchitecture);
                case "AutoCAD 24.3s (LMS Tech) (Architecture)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadArchitecture2024, Resources.AuthoringToolName_Family_AutoCadArchitecture);
                
                case "AutoCAD 23.1s (LMS Tech) Architecture":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadArchitecture2020, Resources.AuthoringToolName_Family_AutoCadArchitecture);
                case "AutoCAD 24.0s (LMS Tech) Architecture":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadArchitecture2021, Resources.AuthoringToolName_Family_AutoCadArchitecture);
                case "AutoCAD 24.1s (LMS Tech) Architecture":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadArchitecture2022, Resources.AuthoringToolName_Family_AutoCadArchitecture);
                case "AutoCAD 24.2s (LMS Tech) Architecture":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadArchitecture2023, Resources.AuthoringToolName_Family_AutoCadArchitecture);
                case "AutoCAD 24.3s (LMS Tech) Architecture":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadArchitecture2024, Resources.AuthoringToolName_Family_AutoCadArchitecture);
                case "AutoCAD 25.0s (LMS Tech) Architecture":
                    return new CadPublicId(Resources.HostApp_Specific_AutoCadArchitecture2025, Resources.AuthoringToolName_Family_AutoCadArchitecture);
                case "AutoCAD 25.1s (LMS Tech) Architecture":
                    return new CadPublicId(Resources.HostApp_Specific_AutoCadArchitecture2026, Resources.AuthoringToolName_Family_AutoCadArchitecture);
                
                case "AutoCAD 23.0s (LMS Tech) (MEP)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadMep2019, Resources.AuthoringToolName_Family_AutoCadMep);
                case "AutoCAD 23.1s (LMS Tech) (MEP)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadMep2020, Resources.AuthoringToolName_Family_AutoCadMep);
                case "AutoCAD 24.0s (LMS Tech) (MEP)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadMep2021, Resources.AuthoringToolName_Family_AutoCadMep);
                case "AutoCAD 24.1s (LMS Tech) (MEP)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadMep2022, Resources.AuthoringToolName_Family_AutoCadMep);
                case "AutoCAD 24.2s (LMS Tech) (MEP)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadMep2023, Resources.AuthoringToolName_Family_AutoCadMep);
                case "AutoCAD 24.3s (LMS Tech) (MEP)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadMep2024, Resources.AuthoringToolName_Family_AutoCadMep);
                
                case "AutoCAD 23.1s (LMS Tech) MEP":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadMep2020, Resources.AuthoringToolName_Family_AutoCadMep);
                case "AutoCAD 24.0s (LMS Tech) MEP":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadMep2021, Resources.AuthoringToolName_Family_AutoCadMep);
                case "AutoCAD 24.1s (LMS Tech) MEP":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadMep2022, Resources.AuthoringToolName_Family_AutoCadMep);
                case "AutoCAD 24.2s (LMS Tech) MEP":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadMep2023, Resources.AuthoringToolName_Family_AutoCadMep);
                case "AutoCAD 24.3s (LMS Tech) MEP":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadMep2024, Resources.AuthoringToolName_Family_AutoCadMep);
                case "AutoCAD 25.0s (LMS Tech) MEP":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadMep2025, Resources.AuthoringToolName_Family_AutoCadMep);
                case "AutoCAD 25.1s (LMS Tech) MEP":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_AutoCadMep2026, Resources.AuthoringToolName_Family_AutoCadMep);

                case "AutoCAD 23.0s (LMS Tech) (Civil 3D)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Civil3d2019, Resources.AuthoringToolName_Family_Civil3d);
                case "AutoCAD 23.1s (LMS Tech) (Civil 3D)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Civil3d2020, Resources.AuthoringToolName_Family_Civil3d);
                case "AutoCAD 24.0s (LMS Tech) (Civil 3D)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Civil3d2021, Resources.AuthoringToolName_Family_Civil3d);
                case "AutoCAD 24.1s (LMS Tech) (Civil 3D)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Civil3d2022, Resources.AuthoringToolName_Family_Civil3d);
                case "AutoCAD 24.2s (LMS Tech) (Civil 3D)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Civil3d2023, Resources.AuthoringToolName_Family_Civil3d);
                case "AutoCAD 24.3s (LMS Tech) (Civil 3D)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Civil3d2024, Resources.AuthoringToolName_Family_Civil3d);
                
                case "AutoCAD 23.1s (LMS Tech) Civil3D":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Civil3d2020, Resources.AuthoringToolName_Family_Civil3d);
                case "AutoCAD 24.0s (LMS Tech) Civil3D":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Civil3d2021, Resources.AuthoringToolName_Family_Civil3d);
                case "AutoCAD 24.1s (LMS Tech) Civil3D":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Civil3d2022, Resources.AuthoringToolName_Family_Civil3d);
                case "AutoCAD 24.2s (LMS Tech) Civil3D":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Civil3d2023, Resources.AuthoringToolName_Family_Civil3d);
                case "AutoCAD 24.3s (LMS Tech) Civil3D":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Civil3d2024, Resources.AuthoringToolName_Family_Civil3d);
                case "AutoCAD 25.0s (LMS Tech) Civil3D":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Civil3d2025, Resources.AuthoringToolName_Family_Civil3d);
                case "AutoCAD 25.1s (LMS Tech) Civil3D":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_Civil3d2026, Resources.AuthoringToolName_Family_Civil3d);
                
                // The parenthesised CADmep keys and the bare Fabrication keys resolve to the same
                // FabricationCadMep resources for a shared version prefix.
                case "AutoCAD 23.0s (LMS Tech) (CADmep)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_FabricationCadMep2019, Resources.AuthoringToolName_Family_FabricationCadMep);
                case "AutoCAD 23.1s (LMS Tech) (CADmep)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_FabricationCadMep2020, Resources.AuthoringToolName_Family_FabricationCadMep);
                case "AutoCAD 24.0s (LMS Tech) (CADmep)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_FabricationCadMep2021, Resources.AuthoringToolName_Family_FabricationCadMep);
                case "AutoCAD 24.1s (LMS Tech) (CADmep)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_FabricationCadMep2022, Resources.AuthoringToolName_Family_FabricationCadMep);
                case "AutoCAD 24.2s (LMS Tech) (CADmep)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_FabricationCadMep2023, Resources.AuthoringToolName_Family_FabricationCadMep);
                case "AutoCAD 24.3s (LMS Tech) (CADmep)":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_FabricationCadMep2024, Resources.AuthoringToolName_Family_FabricationCadMep);
                
                case "AutoCAD 23.1s (LMS Tech) Fabrication":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_FabricationCadMep2020, Resources.AuthoringToolName_Family_FabricationCadMep);
                case "AutoCAD 24.0s (LMS Tech) Fabrication":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_FabricationCadMep2021, Resources.AuthoringToolName_Family_FabricationCadMep);
                case "AutoCAD 24.1s (LMS Tech) Fabrication":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_FabricationCadMep2022, Resources.AuthoringToolName_Family_FabricationCadMep);
                case "AutoCAD 24.2s (LMS Tech) Fabrication":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_FabricationCadMep2023, Resources.AuthoringToolName_Family_FabricationCadMep);
                case "AutoCAD 24.3s (LMS Tech) Fabrication":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_FabricationCadMep2024, Resources.AuthoringToolName_Family_FabricationCadMep);
                case "AutoCAD 25.0s (LMS Tech) Fabrication":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_FabricationCadMep2025, Resources.AuthoringToolName_Family_FabricationCadMep);
                case "AutoCAD 25.1s (LMS Tech) Fabrication":
                    return new CadPublicId(Resources.AuthoringToolName_Specific_FabricationCadMep2026, Resources.AuthoringToolName_Family_FabricationCadMep);
                
                // Reached by every non-null string without an exact case, the empty string
                // included. Lowercasing makes these prefix tests case-insensitive, unlike the
                // exact cases above; none of the four prefixes is a prefix of another, so at most
                // one can match and their order does not change the result.
                default:
                    if (cadFullId.ToLower().StartsWith("microstation"))
                    {
                        return new CadPublicId(Resources.AuthoringToolName_Specific_MicroStation, Resources.AuthoringToolName_Family_MicroStation);
                    }
                    if (cadFullId.ToLower().StartsWith("openbuildingsdesigner"))
                    {
                        return new CadPublicId(Resources.AuthoringToolName_Specific_OpenBuildingsDesigner, Resources.AuthoringToolName_Family_OpenBuildingsDesigner);
                    }
                    if (cadFullId.ToLower().StartsWith("openroadsdesigner"))
                    {
                        return new CadPublicId(Resources.AuthoringToolName_Specific_OpenRoadsDesigner, Resources.AuthoringToolName_Family_OpenRoadsDesigner);
                    }
                    if (cadFullId.ToLower().StartsWith("openraildesigner"))
                    {
                        return new CadPublicId(Resources.AuthoringToolName_Specific_OpenRailDesigner, Resources.AuthoringToolName_Family_OpenRailDesigner);
                    }
                    // No match: the input itself becomes the specific name and cadId supplies the
                    // family. Worked case: an empty string with Id.Rhino gives Specific empty and
                    // Family Rhino's official name; a key from above written in other letter case
                    // lands here too.
                    return new CadPublicId(cadFullId, IdToCadOfficialName(cadId));
            }
        }

        /// <summary>
        /// Six string constants, each a two-word text beginning with /product; as consts they are
        /// copied into any code that reads them at compile time.
        /// </summary>
        public static class AutocadTypes
        {
            public const string
            // * 1 * AutoCad:
                AutoCAD = "/product ACAD",
            // * 2 * MEP:
                MEP = "/product MEP",
            // * 3 * Plant 3D:
                Plant3D = "/product PLNT3D",
            // * 4 * Civil 3D:
                Civil3D = "/product C3D",
            // * 5 * Advance Steel:
                AdvanceSteel = "/product ADVS",
            // * 6 * Architecture:
                Architecture = "/product ACA";
        }

        /// <summary>
        /// Members from Unknown through SchedulerWebConnector count up from 0 (Revit 7, Navisworks
        /// 9, Plant3d 29, SchedulerWebConnector 32), and later runs chain from earlier members
        /// (NavisworksWorker 33, NAVIS2024 55, spm 64). Inserting a member inside an implicit run
        /// renumbers everything after it, and an insert before Navisworks changes the ints in Base.
        /// A name assigned from another member is an alias: it shares that value, and every switch
        /// here treats it as that member.
        /// </summary>
        public enum Id
        {
            /// <summary>
            /// default(Id) is this 0, which id reads before set(); eTypeUnknow is an alias of it
            /// and gets the Unknown case in IdToString.
            /// </summary>
            Unknown, // Default value  Note = that Evvirel has different hostApp on the same process. (It might be an icompatibility).
            Viewer,
            Editor,
            Clouder,
            DorviLin,
            BribeRo,
            EvvirelMarkers,
            Revit,
            Autocad,
            Navisworks,
            NavisworksClashes,
            Archicad,
            Sketchup,
            ImportFBX,
            ImportIFC,
            Rhino,
            Console,
            WelraRio,
            Tekla,
            ExportIFC,
            ImportOBJ,
            Inventor,
            VectorWorks,
            Bentley,
            ImportRVM,
            Import12d,
            ImportSVF,
            ImportGLTF,
            ViewerMobile,
            Plant3d,
            
            /// <summary>
            /// These continue at 30, 31 and 32. No switch in this class names them, so they are
            /// false in the plug-in checks, true in IsPluginSupportExportViewSelection and
            /// ShouldIgnoreExtensionForCad, and take their ToString() name in IdToString.
            /// </summary>
            SchedulerService,
            SchedulerGui,
            SchedulerWebConnector,

            // Names vimexp's publish options use: spellings of ids above, and further CAD sources
            // that get their own numbers.
            REVIT = Revit,
            /// <summary>
            /// AutoCAD and RVM are aliases of Autocad (8) and ImportRVM (24), as REVIT on the line
            /// above is of Revit (7).
            /// </summary>
            AutoCAD = Autocad,
            RVM = ImportRVM,
            /// <summary>
            /// Anchored at SchedulerWebConnector + 1 = 33, and the following members count on:
            /// PROCADPRO 34 through Rizzip 45, ASDKnmanager 46 to VIEWER_IOS 52, Agent 53 and
            /// RVTBuilder 54. None of these is an alias, so none matches a Navisworks, Revit or
            /// viewer case.
            /// </summary>
            NavisworksWorker = SchedulerWebConnector + 1,
            PROCADPRO,
            CatiaLegacy,
            CatiaV5,
            DDLT,
            Solidworks,
            StandAlone,
            VectorworksNative,
            Ada,
            SpecLocation,
            TeklaPower,
            BimVision,
            Rizzip,

            ASDKnmanager, AutodeskNavisworks, Blogger, Desk_ViewerMobile, Revizor, VIEWER_ANDROID, VIEWER_IOS,
            Agent, // the device link agent (005)

            // the export supervisor (016) that runs Revit for scheduled exports
            RVTBuilder,
            // The scene processor (040) starts under this name; it connects as the editor.
            RevizitoSP = Editor,

            // Names the AutoCAD plug-in (011) uses.
            autocad = Autocad, ACAD = Autocad, plant3d = Plant3d,
            // The Navisworks plug-in's (024) name.
            NAVISWORKS = Navisworks,
            // The Tekla plug-in's (012) name.
            TEKLA = Tekla,
            // Names the host bridges use (021 Archicad, 009 Vectorworks, 038 SketchUp).
            ARCHICAD = Archicad, HI_VectorWorks = VectorWorks, SKP = Sketchup,
            // The FBX importer's (025) name.
            FBX = ImportFBX,
            // The OBJ and point cloud importer's (048) name.
            IFCLoader = ImportOBJ,
            // The scheduler's (020) names, and the source file kinds its statistics tell apart.
            RVT = Revit, AUTOCAD = Autocad, ARCHI = Archicad, NAVIS = Navisworks, eTypeUnknow = Unknown, eTypeAcad = Autocad,
            /// <summary>
            /// Starts a new run at RVTBuilder + 1 = 55: RVM5 56, IFC 57, IFC2x3 58, NWD 59, DWG 60,
            /// eTypeCeColl 61, eTypeITres 62, Point 63, while eTypeRevit on the same line is an
            /// alias of Revit (7). So IFC is not ImportIFC (14) and NAVIS2024 is not Navisworks (9)
            /// to any check here.
            /// </summary>
            NAVIS2024 = RVTBuilder + 1, RVM5, IFC, IFC2x3, NWD, DWG, eTypeCeColl, eTypeITres, Point, eTypeRevit = Revit,
            // hosts the share GUI's (042) night and import tabs name; no plug-in of theirs is in this tree
            spm = Point + 1, pds, civil, accaCmd, allplan, UeUnreal, ovipsurek, ovipkondor,
            /// <summary>
            /// Continues the run that spm starts at 64, landing on 72; as its own value it gets
            /// false from every Revit-only check.
            /// </summary>
            REVIT_MASSING_ADSK, // a Revit model of the massing kind; its night launch takes Revit's licence switches
            /// <summary>
            /// Value 73; IsSameCadId does not pair it with Navisworks, and no capability switch
            /// names it.
            /// </summary>
            RIVETPRO, // a linked host the viewer's switchback makes no automatic section box for, as Navisworks (044 SwitchbackCads)

            /// <summary>
            /// Explicit -1, outside every counted run; no switch names it, so IdToString gives its
            /// ToString() name and the capability checks treat it like any unlisted id.
            /// </summary>
            Undefined = -1, // no host app stored
        }

        /// <summary>
        /// Every value except PC and Unknown (256) carries the Unity bit, so the numbers are PC 0, Unity 1, Web 3,
        /// Mac 5, IPad 9, Android 17, Linux 33, iPhone 65 and AndroidPhone 129. The checks in this
        /// class compare with ==, so Mac (5) never counts as Unity (1). Because PC is 0,
        /// HasFlag(Runtime.PC) is true for every value.
        /// </summary>
        [Flags]
        public enum Runtime
        {
            /// <summary>
            /// Zero, so it is also default(Runtime) and the value runtime holds before set(); every
            /// alias assigned PC below compares equal to it in the == checks.
            /// </summary>
            PC = 0,
            Desktop = PC, // 040 (scene processor): a desktop program
            CLR = PC, // 007 (MicroStation): the add-in runs in the host's CLR
            dotnet_core = PC, // 011 (AutoCAD): the plug-in runs in the desktop host's .NET
            Unmanaged = PC, // 012 (Tekla): the plug-in runs in the desktop host
            Unity = 1,
            /// <summary>
            /// 2 | Unity = 3; IsRuntimePcOrUnity, IsRuntimeIOS and IsRuntimeIOSorAndroid are all
            /// false for it.
            /// </summary>
            Web = 2 | Unity,

            Mac = 4 | Unity,

            IPad = 8 | Unity,
            Android = 16 | Unity,
            Linux = 32 | Unity,
            iPhone = 64 | Unity,
            AndroidPhone = 128 | Unity,
            /// <summary>
            /// 256 with no Unity bit; it is in none of the runtime checks, so each IsRuntime*
            /// property is false for it.
            /// </summary>
            Unknown = 256,
            /// <summary>
            /// 512; like Unknown it has no Unity bit and fails every runtime check, and Console
            /// below is its alias.
            /// </summary>
            Cmd = 512,
            // Names the host bridges use: a native host (021 Archicad, 009 Vectorworks) or a .NET one (038 SketchUp).
            NATIVE = 1024, HR_ModelInterchange = NATIVE, NET = PC,
            /// <summary>
            /// Native (0) and NATIVE (1024) differ only in letter case but are different values:
            /// Native passes the PC checks and NATIVE fails all of them.
            /// </summary>
            Native = PC, // the Revit plug-in's (037) name
            Standalone = PC, // the export supervisor (016): a windowless program of its own
            /// <summary>The .NET desktop runtime (the CAD plug-ins' name for PC).</summary>
            Net = PC,
            /// <summary>The Windows desktop (the device link agent's (005) name for PC).</summary>
            WinDesktop = PC,
            CollabSchedulerService = PC, // the scheduler service (020 ServiceWrapper): a desktop process
            /// <summary>
            /// Runtime.Console is 512 and has no link to Id.Console (16); set() takes one value of
            /// each enum.
            /// </summary>
            Console = Cmd, // the command line (026)
            DLL = PC, // the Rhino plug-in (051): a .NET plug-in DLL in the desktop host
            /// <summary>
            /// STAND_ALONE equals Unity (1) and passes IsRuntimePcOrUnity; UEFN equals Linux (33)
            /// and passes none of the runtime checks.
            /// </summary>
            STAND_ALONE = Unity, MAC = Mac, UEFN = Linux, // the viewer's (047 PlatformHelperShared) names of its desktop players
        }

        /// <summary>Host app ids as the issue requests carry them (ToIssue_Request.CadHostAppId).</summary>
        public static class Base
        {
            /// <summary>
            /// The values 9 and 10 follow from the positions of Navisworks and NavisworksClashes in
            /// Id; as consts they are copied into callers at compile time.
            /// </summary>
            public const int Navis = (int)Id.Navisworks;
            public const int NavisClashExport = (int)Id.NavisworksClashes;
        }

        /// <summary>
        /// UNKNOWN is -1 and DEFAULT is 0, so an unset field or property of this type reads
        /// DEFAULT; PVRTC, DXT and System_DXT follow as 1, 2 and 3.
        /// </summary>
        public enum NativeTextureFormat
        {
            UNKNOWN = -1,
            DEFAULT = 0,
            PVRTC,
            DXT, System_DXT, 
        }
    }
}
