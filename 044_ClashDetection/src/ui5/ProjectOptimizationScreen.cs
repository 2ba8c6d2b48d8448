/*
 * Tabbed project-edit screen for optimization settings. Awake tags it with its screen state, and
 * the title falls back to a localized label when no project is given. The nested Controller
 * reaches the view through its singleton.
 */
using application;
using application.logic;
using aux;

namespace ui5
{
    public sealed class ProjectOptimizationScreen : TabedEditProjectScreen
    {
        protected override void Awake()
        {
            base.Awake();
            ScreenState = ScreensEnum.PROJECT_OPTIMIZATION_SETTINGS_SCREEN;
        }

        protected override void RefreshTitle(ralveto.Project project)
        {
            // A null project gives the localized fallback rather than an empty title.
            var titleValue = project != null ? project.Title : UserText.GetLocalizedString("Project optimization");
            RefreshTitle(titleValue);
        }

        public sealed class Controller : BaseController
        {
            protected override EditProjectScreen View => Singleton<ProjectOptimizationScreen>.Instance;

            protected override bool IsViewInstantiated => Singleton<ProjectOptimizationScreen>.IsInstantiated();

            public Controller() : base(ScreensEnum.PROJECT_OPTIMIZATION_SETTINGS_SCREEN)
            { }
        }
    }
}
