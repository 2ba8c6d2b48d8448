// Example host for the viewer: Unity's part only. It registers the build's resources, creates the scene's camera rig
// (its navigation and map), its message box, clash window, data holder and ruler window, and the root GameObject with
// the viewer's startup settings manager, EntryPoint and Initializer (AddComponent runs Awake), then its properties
// panel's view, and its sheet gallery and sheet screen, then runs frames (Start, then Update, the main thread's posted work and
// LateUpdate each frame, paced as the player paces them). The viewer reads its startup settings from the player's
// Beldelin_Data/StreamingAssets/viewer.config (here a consolidated build, as the suite's export writes it: the project
// it opens is ${CachePath}/Project.vimproj, the folder Beldelin_Data/StreamingAssets/Project) and its options from
// this process's command line:
//   mono ViewerHost.exe navigationMode=Revit uiScale=2
// After the frames it prints the startup settings, the opened project's objects, their bounds and what a ray along
// them picks, and the issue list's rows.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mime = vim.Marker.BaseAttachmentComment.MimeEnum;

namespace ViewerHost
{
    public static class Program
    {
        const int Frames = 600;

        public static int Main(string[] args)
        {
            // the player's main thread: the engine's context, which brings awaited work back to the frames
            System.Threading.SynchronizationContext.SetSynchronizationContext(EngineLoop.MainThread);
            // the player's streaming assets in its data folder beside it (its startup settings: StreamingAssets/viewer.config)
            Start(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Beldelin_Data", "StreamingAssets"));
            for (int i = 0; i < Frames; i++)
            {
                EngineLoop.Tick(1f / 30);
                System.Threading.Thread.Sleep(10);
            }

            Console.WriteLine($"ProjectToOpen: {config.StartupSettings.ProjectToOpen}");
            Console.WriteLine($"NavigationMode: {config.StartupSettings.NavigationMode}");
            Console.WriteLine($"UIScale: {config.StartupSettings.UIScale}");
            PrintProject();
            return 0;
        }

        /// <summary>The engine's part of the player's start: the build's resources and the scene (its camera rig, its
        /// message box, clash window, data holder and ruler window, the root holding the viewer's startup settings manager,
        /// entry point and initializer, the properties panel's view, the rig's navigation and map, the sheet gallery and the
        /// sheet screen, the parts that answer a screen state) loaded with these streaming assets.</summary>
        public static void Start(string streamingAssetsPath)
        {
            // the scene's camera rig: the navigation pivot, its head, the 3D camera under it
            var pivot = new GameObject("CameraPivot");
            var head = new GameObject("CameraHead");
            head.transform.SetParent(pivot.transform, false);
            var camera = new GameObject("MainCamera") { tag = "MainCamera" };
            camera.transform.SetParent(head.transform, false);
            camera.AddComponent<Camera>();
            // the build's resources: the sky's source faces
            var skybox = new Material(Shader.Find("Skybox/6 Sided"));
            foreach (var face in new[] { "_FrontTex", "_BackTex", "_LeftTex", "_RightTex", "_UpTex", "_DownTex" })
                skybox.SetTexture(face, new Texture2D(4, 4) { name = face });
            Resources.Register("InitialSkybox", skybox);
            Application.streamingAssetsPath = streamingAssetsPath;
            // the scene's message box (its singleton finds it) on the Area it lives on, the backdrop taking its clicks
            var box = new GameObject("MessageBoxPopup");
            box.AddComponent<ui.common.Area>();
            box.AddComponent<MessageBoxPopup>();
            // the scene holds its pop-ups hidden (iGUI's enabled off) until the code shows them: the box's holder, and the
            // stamps screen's broken-stamp message when that screen is made; each reads its element as shown, and a shown
            // one takes all input
            box.transform.Find("holder").GetComponent<iGUI.iGUIElement>().enabled = false;
            aux.Singleton<ManageStampsUI>.GetOrWait(stamps => stamps.brokenStampMessage.GetComponent<iGUI.iGUIElement>().enabled = false);
            // the scene's viewpoints panel is on its own canvas (it shows and hides by it, taken in its Start), given when the
            // panel is made
            aux.Singleton<ViewpointTreeView>.GetOrWait(viewpoints => viewpoints.gameObject.AddComponent<Canvas>());
            // the scene's 3D panels lay out under its top bars (81 px high, which the 3D view's area counts from the top:
            // Panels3D.GetCameraArea), given when their view is made
            aux.Singleton<Panels3D_UI>.GetOrWait(panels => Serialized<RectTransform>(panels.tree, "rootHolder").offsetMax = new Vector2(0, -81));
            // the scene's clash window: the panel its "no Evvirel+" mode shows is hidden until then, as its modes' tabs are
            var clash = new GameObject("ClashDetectionWindow");
            clash.SetActive(false);
            clash.AddComponent<ClashDetectionWindow>().NoEvvirelPlusPanel.gameObject.SetActive(false);
            clash.SetActive(true);
            // the scene's data holder (its singleton finds it) with its assets, their art blank: one per priority and per
            // markup colour, keyed by its name (the key the code falls back to without one: GetLocalizedPriorityName,
            // DiffCommentExtension.ColorToString); the images and sheets CDE_helper embeds and the documents FilesColors
            // colours, each with its attachment's MimeEnum kind (a DWFx has none)
            new GameObject("SerializedDataHolder").AddComponent<SerializedDataHolder>();
            T asset<T>(Action<T> set) where T : ScriptableObject { var a = ScriptableObject.CreateInstance<T>(); set(a); return a; }
            foreach (vim.Marker.PriorityEnum p in Enum.GetValues(typeof(vim.Marker.PriorityEnum)))
                SerializedDataHolder.priorities.Add(asset<IssuePriorityData>(a => { a.priority = p; a.localizationKey = p.ToString(); }));
            foreach (vim.ColorTypeEnum c in Enum.GetValues(typeof(vim.ColorTypeEnum)))
                SerializedDataHolder.MarkupColorLocalization.Add(asset<MarkupColorLocalizationKeyData>(a => { a.color = c; a.localizationKey = c.ToString(); }));
            foreach (var (ext, mime) in new[] { (".jpg", Mime.Jpeg), (".jpeg", Mime.Jpeg), (".png", Mime.Png) })
                SerializedDataHolder.SupportedImageFiles.Add(asset<SupportedImageExtensionData>(a => { a.ext = ext; a.mimeType = mime; }));
            foreach (var (ext, mime) in new[] { (".pdf", Mime.Pdf), (".dwfx", Mime.Other), (".txt", Mime.Txt), (".csv", Mime.Csv),
                (".xls", Mime.Xls), (".xlsx", Mime.Xlsx), (".doc", Mime.Doc), (".docx", Mime.Docx) })
                SerializedDataHolder.SupportedFiles.Add(asset<SupportedFileExtensionData>(a => { a.ext = ext; a.mimeType = mime; }));
            var root = new GameObject("Root");
            root.AddComponent<config.StartupSettingsManager>();
            root.AddComponent<EntryPoint>();
            root.AddComponent<Initializer>();
            // the scene's properties panel: one view, which the 3D panels' view opens and the properties facade fills (the
            // scene holds one of its kind; made before the 3D panels' view, after the entry point has set the viewer up)
            new GameObject("PropertiesViewer").AddComponent<PropertiesViewer>();
            // the scene's stamps pop-up (found by the 3D panels' gestures, whose blocker it adds as it wakes)
            new GameObject("ProjectHasNoStampsPopup").AddComponent<ProjectHasNoStampsPopup>();
            // the scene's ruler window, awake once the app is (its settings, its input): its screen answers the ruler's
            // state and its Escape leaves it, on its canvas, which its standard (desktop) data shows; the references of its
            // editor the scene's file sets, by their names: the ruler it starts with, the build's standard one (an asset
            // whose view is the scene's prefab, hidden as a prefab is: each ruler's copy is live), and the double click it
            // takes, two of the mouse's clicks; its editors' progress panels (the desktop's and the VR's) hidden by their
            // canvases until a measure shows them (a shown one takes all input)
            var ruler = new GameObject("RulerWindow");
            ruler.SetActive(false);
            var rulerCanvas = ruler.AddComponent<Canvas>();
            var rulerWindow = ruler.AddComponent<RulerWindow>();
            var rulerData = Serialized<RulerWindowData>(rulerWindow, "_standardData");
            Serialized(rulerData, "_canvas", rulerCanvas);
            foreach (var data in new[] { rulerData, Serialized<RulerWindowData>(rulerWindow, "_vrData") })
                Serialized<Canvas>(Serialized<RulerProgressGUI>(data.RulerEditor, "progressGUI"), "canvas").enabled = false;
            var standard = ScriptableObject.CreateInstance<RulerSystem.StandardRulerStrategy>();
            var rulerView = new GameObject("RulerView");
            rulerView.SetActive(false);
            standard.OverrideViewPrefab(rulerView.AddComponent<RulerSystem.RulerView>());
            Serialized(rulerData.RulerEditor, "lastStrategy", standard);
            var motion = Serialized<RulerSystem.RulerStrategyMotion>(rulerData.RulerEditor, "strategyMotion");
            Serialized(motion, "doubleClickMotion", motion.gameObject.AddComponent<MotionInput.MultipleClickMotion>());
            ruler.SetActive(true);
            // the rig's navigation and map, as the scene holds them: the pivot moves (through the kinematic controller
            // its camera requires) and yaws, the head pitches; the desktop's input system (InputmodeSelector makes it),
            // the keys, mouse and wheel handed to the camera, the navigation mode the camera reads; the map turning the
            // rig to the plan and back, and the camera drawing its marker there. Each reference is wired to the rig's part
            // it names (the stand-in's scene, which gave it a part of its own, drops that one); all wake together, as a
            // loaded scene's objects do, once each is there
            pivot.SetActive(false);
            var navigation = pivot.AddComponent<AdvancedCamera>();
            Wire(navigation, "lookX", pivot.AddComponent<MouseLookX>());
            Wire(navigation, "lookY", head.AddComponent<MouseLookY>());
            Wire(navigation, "_characterController2", pivot.GetComponent<KinematicController>());
            pivot.AddComponent<InputmodeSelector>();
            pivot.AddComponent<KeyboardMouseInput>();
            pivot.AddComponent<NavigationManager>();
            var map = pivot.AddComponent<MinimapController>();
            Wire(map, "InteractiveCamera", pivot.transform);
            Wire(map, "headCamera", head.transform);
            Wire(map, "MainCamera", camera.GetComponent<Camera>());
            Wire(map, "advancedCamera", navigation);
            var marker = camera.AddComponent<MapUserPositionRenderer>();
            Wire(marker, "minimapCamera", camera.GetComponent<Camera>());
            Wire(marker, "interactiveCamera", pivot.transform);
            pivot.SetActive(true);
            // the scene's sheet gallery (its singleton finds it; it shows itself for the sheets gallery screen), its tree
            // panel sized by the layout element the scene's panel has
            var gallery = new GameObject("DocumentsGallery2");
            gallery.SetActive(false);
            gallery.AddComponent<documents.v2.DocumentsGallery2>().GetComponentInChildren<documents.v2.DocumentsGallery2View>(true)
                .TreeViewContainer.Container.gameObject.AddComponent<UnityEngine.UI.LayoutElement>();
            gallery.SetActive(true);
            // the scene's sheet screen (its singleton finds it), its measure tool's toolbar holding a mode button (its
            // toggle and tooltip) for each mode the tool's toolbar click enters (SheetMeasurement.ModesToolbar_OnButtonClicked)
            var sheetScreen = new GameObject("SheetFullViewScreen");
            sheetScreen.SetActive(false);
            var modesToolbar = sheetScreen.AddComponent<SheetFullViewScreen>().sheetMeasurement.GetComponentInChildren<Measurements2D.ModesToolbar>(true);
            var modeButtons = new[] { eMeasurementsMode.DEFAULT, eMeasurementsMode.RULER, eMeasurementsMode.AREA, eMeasurementsMode.POLYLINE,
                eMeasurementsMode.ANGLE, eMeasurementsMode.CALIBRATION }.Select(mode =>
            {
                var button = new GameObject(mode.ToString());
                button.transform.SetParent(modesToolbar.transform, false);
                return new Measurements2D.ModesToolbar.ModeButton { Type = mode, Toggle = button.AddComponent<ui6.ToggleButton6>(), ToolTip = button.AddComponent<StaticTooltip>() };
            }).ToArray();
            Serialized(modesToolbar, "buttons", modeButtons);
            sheetScreen.SetActive(true);
            // the scene's parts that answer a screen state or an input event from their own Start: the code finds them
            // there before a state comes (a singleton made on demand misses it, or starts shown). Each is on its own
            // object, named as its singleton names it: the 3D cursor of each navigation mode, the windows' focus after a
            // message box, an attachment's loading popup on its Area (hidden, as the scene holds it: a shown one takes all
            // input), and the preferences screen (below)
            foreach (var type in new[] { typeof(CameraCursorController), typeof(WindowFocusController) })
                new GameObject(type.Name).AddComponent(type);
            var loading = new GameObject(nameof(LoadingPopupController));
            loading.AddComponent<ui.common.Area>().enabled = false;
            loading.AddComponent<LoadingPopupController>();
            // the preferences screen (its canvas hidden by its Start until the preferences state) with its tabs, one per
            // page, each toggle linked to its tab group
            var preferences = new GameObject(nameof(ui7.preferences.PreferencesController7));
            preferences.SetActive(false);
            var controller = preferences.AddComponent<ui7.preferences.PreferencesController7>();
            var tabs = Enum.GetValues(typeof(PreferencesScreenEnum)).Cast<PreferencesScreenEnum>().Select(page =>
            {
                var tab = new GameObject(page + "Tab");
                tab.transform.SetParent(preferences.transform, false);
                var view = tab.AddComponent<ui7.preferences.PreferencesTabView7>();
                Serialized(view, "<ScreenType>k__BackingField", page);
                Serialized(view.toggle, "linkedToGroup", Serialized<ui7.ToggleButton7Group>(controller, "tabsGroup"));
                return view;
            }).ToArray();
            Serialized(controller, "tabs", tabs);
            preferences.SetActive(true);
            // the track recorder's window, hidden until the recorder's state shows it
            new GameObject(nameof(TrackingViewRecorderImpl2)).AddComponent<TrackingViewRecorderImpl2>().GetComponent<iGUI.iGUIElement>().enabled = false;
        }

        /// <summary>A serialized reference of a scene's behaviour set to the scene's object it names, as the editor wires
        /// it; the part the stand-in's scene made for it (a child of the behaviour's object named as the field) goes.</summary>
        static void Wire(Component behaviour, string field, UnityEngine.Object value)
        {
            System.Reflection.FieldInfo f = null;
            for (var t = behaviour.GetType(); f == null; t = t.BaseType)
                f = t.GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (f.GetValue(behaviour) is Component made && made.transform.parent == behaviour.transform && made.name == field)
                UnityEngine.Object.Destroy(made.gameObject);
            f.SetValue(behaviour, value);
        }

        /// <summary>A serialized field of a scene's object, as the scene's data sets it.</summary>
        static void Serialized(object owner, string field, object value) => Field(owner, field).SetValue(owner, value);
        static T Serialized<T>(object owner, string field) => (T)Field(owner, field).GetValue(owner);
        static System.Reflection.FieldInfo Field(object owner, string field) =>
            owner.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

        /// <summary>The loaded project's objects (its tree's leaves), its issue list's rows and the objects' bounds, as the
        /// viewer's scene holds them.</summary>
        static void PrintProject()
        {
            var project = LoadedProject.Instance;
            Console.WriteLine($"Project: {project?.Title ?? "none"} ({SceneLoader.State})");
            if (project == null || !SceneLoader.IsLoaded)
                return;
            var tree = SceneBuilder.Instance.TreeModel;
            tree.GetUnloadLoadHeads(out _, out _, out var heads);
            var objects = new List<ralveto.Project.Props5.EntityID>();
            void walk(ralveto.Project.Props5.EntityID entity)
            {
                var children = SceneProps.Instance.GetChildren(entity).ToList();
                if (children.Count == 0 && !objects.Contains(entity))
                    objects.Add(entity);
                children.ForEach(walk);
            }
            heads.ForEach(walk);
            Console.WriteLine($"Objects: {objects.Count} ({string.Join(", ", objects.Select(o => SceneProps.Instance.GetEvvirelName(o)))})");
            // the issue list's rows whose view is built (their priority badges), each priority named as the issue's card names it
            var rows = IssueTrackerScreen.markersList.MarkersList.Where(r => r.IsViewExist).Select(r => r.markerComponent.data);
            Console.WriteLine($"Issues: {string.Join(", ", rows.Select(i => $"{i.Title} ({i.Priority.GetLocalizedPriorityName()})"))}");
            if (!tree.GetNotHiddenAABB(out var min, out var max))
                return;
            Console.WriteLine($"Bounds: {min} - {max}");
            // what a click along the bounds' length through their middle picks (Clicks3DHelperShared.GetHitByRay)
            var middle = (min + max) / 2;
            var ray = new Ray(new Vector3(min.x - 1, middle.y, middle.z), Vector3.right);
            if (Clicks3DHelperShared.GetHitByRay(ray, out var hit) && hit.sceneObj is SceneBuilder.Obj obj)
                Console.WriteLine($"Picked from {ray.origin} along x: {SceneProps.Instance.GetEvvirelName(tree.EntityIDbyObj(obj, SelectionResolver.SelectionResolutionType.LastObject))}");
        }
    }
}
