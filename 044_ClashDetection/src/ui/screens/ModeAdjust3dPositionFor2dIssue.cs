/*
 * Mode that shows the 3D position adjustment screen for one issue while the scene stays walkable
 * with the 3D toolbar. The constructor creates the click handler and, when an issue is given, the
 * view model carrying the done and cancel callbacks. FinishInit turns scene gestures off and binds
 * the view; Close runs Dispose, which unbinds, disposes the view model and turns gestures back on.
 * Input is forwarded to the view only when its singleton exists.
 */
using application.logic;
using aux;
using Debug = UnityEngine.Debug;
using input2;
using issueTracker;

namespace ui.screens
{
    public sealed class ModeAdjust3dPositionFor2dIssue : IMode, IConsumer, System.IDisposable
    {
        private readonly Context context;
        /// <summary>
        /// Visibility depends only on whether a view model was created, not on whether the view is
        /// bound.
        /// </summary>
        bool IMode.IsVisible => viewModel != null;
        
        /// <summary>
        /// Yields null when the view singleton is not instantiated, so input forwarding and the
        /// navigation check skip it; InstantiatedView reads Instance without that check.
        /// </summary>
        private static Adjust3dPositionScreenView View => Singleton<Adjust3dPositionScreenView>.IsInstantiated() ? InstantiatedView : null;
        private static Adjust3dPositionScreenView InstantiatedView => Singleton<Adjust3dPositionScreenView>.Instance;
        /// <summary>
        /// Fixed zero offsets on all four sides; nothing in this class changes it.
        /// </summary>
        private readonly EventedProperty<RectOffsetStruct> cameraConnection = new EventedProperty<RectOffsetStruct>(new RectOffsetStruct(0, 0, 0, 0));
        IGetEventedProperty<RectOffsetStruct> IMode.cameraConnection => cameraConnection;
        IGetEventedProperty<bool> IMode.Allows3dToolbar => TypeHelperShared.TRUE_PROP;
        IGetEventedProperty<bool> IMode.Allows3dWalk => TypeHelperShared.TRUE_PROP;
        bool IMode.IsAllowsNavigation()
        {
            // Navigation is allowed unless a view exists and reports it blocked; with no view the
            // result is true.
            return !(View?.IsNavigationBlocked ?? false);
        }
        private readonly IClicks3DConnection clicks3DHandler;
        IClicks3DConnection IMode.clicks3DHandler => clicks3DHandler;
        private static IConsumer ViewAsConsumer => View;
        private readonly Adjust3dPositionScreenViewModel viewModel;
        
        public ModeAdjust3dPositionFor2dIssue(
            Context context,
            MarkerComponent issueComponent,
            System.Action<Adjust3dPositionScreenViewModel.PositioningResult> onDone,
            System.Action<MarkerComponent> onCancel
            )
        {
            this.context = context;

            clicks3DHandler = new Adjust3dClickConnection(SceneBuilder.Instance.TreeModel);
            // A null issue leaves the view model null, so the mode reports not visible and binding
            // is skipped.
            viewModel = issueComponent != null ? new Adjust3dPositionScreenViewModel(
                issueComponent: issueComponent, 
                markersAPI: Markers2.Instance,
                optionService: SettingsService.Instance.CurrentSettings,
                messageBoxService: SingletonShared<IMessageBoxPopup>.Instance,
                gyroscopeService: GyroscopeController.Instance,
                bottomToolbarService: context.toolbarConnection,
                doneHandler: onDone,
                cancelHandler: onCancel
            ) : null;
        }
        public void Dispose()
        {
            InstantiatedView.Unbind();
            viewModel?.Dispose();
            
            context.sceneScreen.gestureSystem.SetActive(true);
        }
        
        void IMode.FinishInit()
        {
            FinishInitImpl();
        }
        
        private void FinishInitImpl()
        {
            // Gestures are switched off before binding; Dispose switches them back on.
            context.sceneScreen.gestureSystem.SetActive(false);
            Adjust3dPosition();
        }

        private void Adjust3dPosition()
        {
            if (viewModel == null) return;

            InstantiatedView.Bind(viewModel);
        }

        void IMode.Tick()
        {
        }

        bool IMode.IgnoresStateShageTo(ScreensEnum to)
        {
            // Progress screens do not count as a state change for this mode.
            return to.IsProgressState();
        }

        void IMode.Close()
        {
            Dispose();
        }
        
        void IConsumer.Consume(IReusableData inputData)
        {
            ViewAsConsumer?.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            ViewAsConsumer?.Fill(log);
        }
    }
}
