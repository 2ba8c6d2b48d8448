/*
 * Scene issue tracker screen component holding serialized references to its toolbars, buttons,
 * snapshot preview and gesture handlers. Visibility is the canvas enabled flag, and the OnUpdate
 * event is raised every frame from Update.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;
using input2;

namespace ui.screens
{
	public class SceneIssueTrackerScreen : MonoBehaviour {
		public event System.Action OnUpdate;
		[SerializeField] private Canvas canvas;
		//region toolbars
		[Header("Toolbars")] 
		[SerializeField] public VerticalLayoutGroup markupIssueTrackerToolbar;
		[SerializeField] public VerticalLayoutGroup sceneIssueTrackerToolbar;
		
		[Header("Markup toolbar")]
		[SerializeField] public Button editMarkup;
		[SerializeField] public Button zoomIn;
		[SerializeField] public Button fitToScreen;
		[SerializeField] public Button zoomOut;
		
		[Header("3D toolbar")]
		[SerializeField] public Button chooseAppearanceTemplate;
		[SerializeField] public ui6.ToggleButton6 useCurrentAppearance;
		[SerializeField] public ui6.ToggleButton6 useIssueAppearance;
		[SerializeField] public Button editSectionCube;
		[SerializeField] public Button edit3D;
		
		[Space]
		[SerializeField] public Button editPinPositionBtn;
		
		//endregion toolbars
		
		[Header("etc")]
		[SerializeField] public MarkerSnapshotPreview5 markerLargePreview;
		[SerializeField] public GestureSystem2 gestureSystem;
		[SerializeField] public GUIGesturesHandler5 guiGestureBlocker;
		
		//hack to pass rayTracedGameObject to ui
		[SerializeField] public GUIGesturesHandler guiGestureBlockerIGUI;

		//HACK TO DIVIDE UI LOGIC VIA LAYOUT
		[SerializeField] private NoIssuesPanelVisibility noIssuesPanel;


		public bool Visible {
			get => canvas.enabled;
			// The refresh runs only on a hidden-to-visible change; setting true while already
			// visible, or setting false, just writes the flag.
			set {
				var isPrevVisible = Visible;
				canvas.enabled = value;
				if (value && !isPrevVisible)
				{
					RefreshCanvasHack();
				}
			}
		}
		private void RefreshCanvasHack()
		{
			TypeHelperShared.LogTask("REV-9125 check if it is fixed in new patches");
			// Turns the canvas object off and on again in one call, re-enabling it immediately.
			canvas.gameObject.SetActive(false);
			canvas.gameObject.SetActive(true);
		}

		/// <summary>
		/// Initialises the large preview and the no-issues panel when the component awakes.
		/// </summary>
		void Awake()
		{
			markerLargePreview.Init();
			noIssuesPanel.Init();
		}

		void Update()
		{
			OnUpdate?.Invoke();
		}
	}
}
