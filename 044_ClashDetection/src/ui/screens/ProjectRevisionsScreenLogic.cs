/*
 * Drives the revisions screen from application state changes. Constructing it subscribes to the
 * features controller, and the finalizer unsubscribes if the controller still exists. Entering the
 * revisions state shows the screen, entering a progress state or the modal screen minimizes it
 * after a delay, and entering any other state closes it. Message boxes and modal boxes leave the
 * screen as it is.
 */
using application.logic;
using aux;
using ui.common;

namespace ui.screens {
    
    /// <summary>
    /// Класс обработки всех основных состояний
    /// </summary>
    public sealed class ProjectRevisionsScreenLogic {
        
        /// <summary>
        /// Создает логику обработки
        /// </summary>
        public ProjectRevisionsScreenLogic() {
            FeaturesController.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        /// <summary>
        /// Деструктор класса
        /// </summary>
        ~ProjectRevisionsScreenLogic() {
            if (FeaturesController.Instance != null) {
                FeaturesController.Instance.CurrentStateChanged -= ProcessStateChanging;
            }
        }

        /// <summary>
        /// Метод обработки изменения состояния приложения
        /// </summary>
        /// <param name="from"> Экран до изменения </param>
        /// <param name="to">  Экран после изменения </param>
        private void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {

            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) return;
            if (to == ScreensEnum.PROJECT_REVISINS_SCREEN ) {
                // Coming from a progress state, the projects gallery or the modal screen, the
                // screen appears without animation; coming from any other state, it uses the Down
                // animation.
                var animationToUse = from.IsProgressState() || from == ScreensEnum.PROJECTS_GALLERY_SCREEN || from == ScreensEnum.MODAL_SCREEN
                    ? Screen.AnimationEnum.None
                    : Screen.AnimationEnum.Down;
                Singleton<ProjectRevisionsScreen>.Instance.Show(animationToUse);
            }
            else {
                if (to.IsProgressState() || to == ScreensEnum.MODAL_SCREEN) {
                    // Minimizes only if the singleton already exists.
                    if (Singleton<ProjectRevisionsScreen>.IsInstantiated()) {
                        Singleton<ProjectRevisionsScreen>.Instance.MinimizeWithDelay();
                    }
                }
                else {
                    // Closing also needs an existing instance.
                    if (Singleton<ProjectRevisionsScreen>.IsInstantiated()) {
                        Singleton<ProjectRevisionsScreen>.Instance.Close();
                    }
                }
            }
        }
    }
}
