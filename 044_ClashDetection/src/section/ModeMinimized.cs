/*
 * Hidden state of the section tools. The constructor marks the view minimized and hidden, makes
 * box faces transparent and disconnects the bottom toolbar handler. Close reverses the minimized
 * flag, the transparency and the toolbar connection, without calling any other view method.
 * Activate and HandleClippingModeChanged do nothing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace section
{
    public class ModeMinimized : IMode
    {
        private SectionCutContext context;
        private ISectionMinimizedUI view;

        private IEventedProperty<RectOffsetStruct> cameraConnection;
        public IGetEventedProperty<RectOffsetStruct> CameraConnection => cameraConnection;
        
        public bool IsVisible => false;
        public bool AllowsSheetApartFromPlaneCut => false;
        public bool IsClearSectionVisible => false;

        public ModeMinimized(SectionCutContext context)
        {
	        this.context = context;
            this.view = context.view;

            context.view.IsMinimized = true;
            this.view.SetHiddenState();

            context.box.ToggleFacesTransparent(true);

            BottomToolbar_ui7.Instance.DisconnectHandler(context.toolbarConnection);
            
            cameraConnection = new EventedProperty<RectOffsetStruct>();
            cameraConnection.Value = new RectOffsetStruct(0, 0, 81, 33);
        }

        public void HandleClippingModeChanged()
        {
            
        }

        public void Activate()
        {

        }
        
        public void Close()
        {
	        context.view.IsMinimized = false;

	        context.box.ToggleFacesTransparent(false);
            BottomToolbar_ui7.Instance.ConnectHandler(context.toolbarConnection);
        }
        
        public void ClearCut()
        {
	        // When SceneBuilder.Instance is null, clearing does nothing; otherwise section
	        // clipping is disabled in the scene builder.
	        if (SceneBuilder.Instance != null) 
		        SceneBuilder.Instance.DisableSectionClipping();
        }
        
    }
}
