using System;
using System.Linq;
using System.Reflection;
using Debug = UnityEngine.Debug;

namespace config
{
    /// <summary>
    /// Process-wide settings that decide how a project opens. Because they are static, values set
    /// before a scene load are still there after it, until something overwrites them.
    /// </summary>
    public static class StartupSettings
    {
        //-------------------------------------------------------------
        //Enums 
        //-------------------------------------------------------------
        public enum AfterLoadingSceneModeEnum { None, Mode2d, Mode3d, IssueTracker }

        public enum StartUpActionEnum { ShowWelcomeWindow, ShowProjectsWindow }

        public enum InteractivityModeEnum { Interactable, Silent, ManualOnStart, AR }

        //-------------------------------------------------------------
        // Properties 
        //-------------------------------------------------------------

        public static string ProjectToOpen { get; set; }

        public static string BucketName { get; set; }

        public static string Revision { get; set; }

        public static string RevisionHash { get; set; }

        public static bool IsBinaryConsolidated { get; set; }

        public static bool RunDorviLin { get; set; }

        //If we're loading a scene from Mode2d, check this property to figure out where to go.
        public static AfterLoadingSceneModeEnum AfterLoadingSceneMode { get; set; }

        // Defines what should happen on startup:
        //  - Show welcome screen 
        //  - Show projects list. 
        public static StartUpActionEnum StartUpAction { get; set; }

        // Defines if the camera should be able to move around
        public static settings.NavigationModeEnum NavigationMode { get; set; }

        public static InteractivityModeEnum InteractivityMode { get; set; }

        public static Evvirel.LanguageId Language { get; set; }

        public static bool HaveBeenInitialized { get; set; }

        // Provides option to force switch on retina UI scaling
        public static bool IsRetinaForciblyActivated { get; set; }

        // provides option overriding device UIScale for UI elements
        public static float UIScale { get; set; }

        // provides option to force expand bottom left toolbar panel, in case UI scaled panel is too small to hit buttons
        public static bool IsBottomToolbarForciblyExpanded { get; set; }

        /// <summary>
        /// Lists every public static property declared on this class, one per line with a
        /// four-space indent. For example, two properties give "    A : x\n    B : y". New
        /// properties show up without changes here. If a getter throws, the exception is logged and
        /// that property is left out, so the rest still print.
        /// </summary>
        public static string ToString2()
        {
            string s = string.Empty;
            Type type = typeof(StartupSettings);
            PropertyInfo[] pis = type.GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
            string offset = "    ";
            foreach (var pi in pis)
            {
                try
                {
                    // For a static property the target argument is ignored, so passing the Type
                    // object works.
                    s += $"{offset}{pi.Name} : {pi.GetValue(type, BindingFlags.Default, null, null, null)}";
                    // The newline is added before every entry after the first, so the result has
                    // no trailing newline.
                    offset = "\n    ";
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return s;
        }
    }
}
