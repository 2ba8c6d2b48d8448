/*
 * Holds the widgets of the 2D stamps mode and hands them out through two interfaces:
 * ISheetStampSelectUI for the standard toolbar and navigation bar, and ISheetStampCreateUI for the
 * stamp-creation toolbar. Open and Close switch the canvas, the stamps list and the bottom toolbar
 * together. Awake registers the bottom toolbar's gesture blockers, sets the markup drawer up for
 * sheet markups and hides it, and wraps the navigation bar. Update passes each frame to
 * subscribers of the creation UI's Update event, but only while the canvas is enabled.
 */
using aux;
using embedded_viewer;
using markup;
using System;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using vim;

namespace ui6
{
	public class StampsMode2D : MonoBehaviour, ISheetStampSelectUI, ISheetStampCreateUI
	{
		[SerializeField]
		private Canvas canvas;
		[SerializeField]
		public StampsListUI list;
		[SerializeField]
		public StampsModeBottomToolbar2D bottomToolbar;
		[SerializeField]
		public GUIGesturesHandler5 guiBlockers5;
		[SerializeField]
		public GUIGesturesHandler guiBlockers;
		[SerializeField]
		public StampsMarkupShapeDrawer5 markupsManager;
		[SerializeField]
		public ToggleActive5 offlinePanel;
		[SerializeField]
		public OfflineLayoutUI offlineLayout;

		[Space]
		[SerializeField]
		public StampTypeView stampDragPreviewPrefab;
		[SerializeField]
		public RectTransform stampDragPreviewParent;

		[Header("standard select mode")]
		[SerializeField]
		private GameObject standardTopToolBar;
		[SerializeField]
		private GameObject navigationBar;
		[SerializeField]
		private Button gallery;
		[SerializeField]
		private Button manageStamps;
		[SerializeField]
		private Button createStamp;
		[SerializeField]
		private Button close;
		[SerializeField]
		private Button next;
		[SerializeField]
		private Button prev;
		[SerializeField]
		private Button zoomIn;
		[SerializeField]
		private Button zoomOut;
		[SerializeField]
		private Button zoomFit;
		[SerializeField]
		private Button historyBack;
		[SerializeField]
		private Button historyForward;
		[SerializeField]
		private ZText backTitle;
		[SerializeField]
		private ZText forwardTitle;
		[SerializeField]
		private StaticTooltip backTooltip;
		[SerializeField]
		private StaticTooltip forwardTooltip;
		[SerializeField]
		private ZText documentName;

		[Header("create mode")]
		[SerializeField]
		private GameObject createStampTopToolBar;
		[SerializeField]
		private Button createStampZoomIn;
		[SerializeField]
		private Button createStampZoomOut;
		[SerializeField]
		private Button createStampZoomFit;
		[SerializeField]
		private Button createStampCancel;

		/// <summary>
		/// Created in Awake, so ISheetStampSelectUI.ToggleVisible needs Awake to have run first.
		/// </summary>
		[NonSerialized]
		public GameObjectIsActiveFacade NavigationBarIsActive;

		/// <summary>
		/// Shows or hides the standard top toolbar and the navigation bar together.
		/// </summary>
		void ISheetStampSelectUI.ToggleVisible(bool visible)
		{
			standardTopToolBar.SetActive(visible);
			NavigationBarIsActive.Value = visible;
		}

		/// <summary>
		/// Explicit members let both interfaces use the same names for different widgets; for
		/// example zoomIn is the standard zoom button in the selection UI and createStampZoomIn in
		/// the creation UI.
		/// </summary>
		StampModeRightPanel ISheetStampSelectUI.rightPanel => this.rightPanel;
		StampsMarkupShapeDrawer5 ISheetStampSelectUI.markupsManager => this.markupsManager;
		Button ISheetStampSelectUI.gallery => this.gallery;
		Button ISheetStampSelectUI.manageStamps => this.manageStamps;
		Button ISheetStampSelectUI.createStamp => this.createStamp;
		Button ISheetStampSelectUI.close => this.close;
		Button ISheetStampSelectUI.next => this.next;
		Button ISheetStampSelectUI.prev => this.prev;
		Button ISheetStampSelectUI.zoomIn => this.zoomIn;
		Button ISheetStampSelectUI.zoomOut => this.zoomOut;
		Button ISheetStampSelectUI.zoomFit => this.zoomFit;
		Button ISheetStampSelectUI.back => this.historyBack;
		Button ISheetStampSelectUI.forward => this.historyForward;
		ZText ISheetStampSelectUI.documentName => this.documentName;

		/// <summary>
		/// Backing event for ISheetStampCreateUI.Update, raised from this component's Update.
		/// </summary>
		private event Action _Update;

		void ISheetStampCreateUI.ToggleVisible(bool visible)
		{
			createStampTopToolBar.SetActive(visible);
		}

		StampsMarkupShapeDrawer5 ISheetStampCreateUI.markupsManager => this.markupsManager;
		Button ISheetStampCreateUI.cancel => this.createStampCancel;
		Button ISheetStampCreateUI.zoomIn => this.createStampZoomIn;
		Button ISheetStampCreateUI.zoomOut => this.createStampZoomOut;
		Button ISheetStampCreateUI.zoomFit => this.createStampZoomFit;
		event Action ISheetStampCreateUI.Update { add => this._Update += value; remove => this._Update -= value; }

		[SerializeField]
		private StampModeRightPanel _rightPanel = null;
		public StampModeRightPanel rightPanel => this._rightPanel;

		/// <summary>
		/// The canvas enabled flag is the visibility, and the stamps list is activated or
		/// deactivated to match it.
		/// </summary>
		bool Visible
		{
			get => this.canvas.enabled;
			set
			{
				this.canvas.enabled = value;
				if (value)
				{
					this.list.Actiate();
				}
				else {
					this.list.Deactivate();
				}
			}
		}
		void Awake()
		{
			if (this.bottomToolbar == null)
			{
				Debug.LogError($"bottomToolbar == null");
			}

			// Sets the right panel's chat type for 2D stamps.
			this.InitRightPanel();

			// Adds the bottom toolbar and its presets drop-down to the areas that block gestures.
			this.guiBlockers.runtimeblockContainers.Add(this.bottomToolbar.GestureBlockerElement);
			this.guiBlockers.runtimeblockContainers.Add(this.bottomToolbar.presetsDropDown.GestureBlockerElement);
			// The drawer renders into the sheet markups texture and starts hidden.
			this.markupsManager.Init(MarkupsViewDecorator.TextureType.SheetMarkupsRT);
			this.markupsManager.SetMarkupsType(MarkupLayerType.SHEET);
			this.markupsManager.Visible = false;

			NavigationBarIsActive = new GameObjectIsActiveFacade(navigationBar);
		}

		public void RefreshNextPrevState(bool nextInteractable, bool prevInteractable)
		{
			this.next.interactable = nextInteractable;
			this.prev.interactable = prevInteractable;
		}
		/// <summary>
		/// All six values are applied on each call; titles and tooltips are set as separate texts.
		/// </summary>
		public void RefreshHistoryBackForward(bool backInteractable, bool forwardInteractable, string backTitle, string forwardTitle, string backTooltip, string forwardTooltip)
		{
			this.historyBack.interactable = backInteractable;
			this.historyForward.interactable = forwardInteractable;
			this.backTitle.text = backTitle;
			this.forwardTitle.text = forwardTitle;
			this.backTooltip.SetText(backTooltip);
			this.forwardTooltip.SetText(forwardTooltip);

		}

		public void Open()
		{
			this.Visible = true;
			this.bottomToolbar.SetVisible(true);
			this.Subscribe();
		}
		public void Close()
		{
			this.Visible = false;
			this.bottomToolbar.SetVisible(false);
			this.Unsubscribe();
		}

		void Subscribe(){
			this.Unsubscribe();
		}
		void Unsubscribe(){
		}

		void InitRightPanel()
		{
			this.rightPanel.SetChatType(MarkersHelper.eGoBackToChatModes.Stamps2D);
		}

		/// <summary>
		/// Per-frame work of the creation UI is skipped while the canvas is disabled.
		/// </summary>
		void Update(){
			if (this.Visible == false)
			{
				return;
			}
			this._Update?.Invoke();
		}
	}
}
