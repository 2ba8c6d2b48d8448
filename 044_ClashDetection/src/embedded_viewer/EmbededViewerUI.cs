/*
 * Wires the Unity UI of an embedded document viewer: the screen component holds serialized
 * references for the general, sheet, image and 360-image views, and its Init forwards to the
 * mode-dependent toolbars. DependentUI builds presenters over its serialized controls in Init,
 * then Connect binds each presenter to the matching member of a connection object, or to null when
 * the connection or member is absent. Each toolbar follows the same Init-then-Connect order and
 * shows its container only for a non-null connection. Init must run before any Connect, because
 * Connect calls methods on presenters that only Init creates.
 */
using System;
using application.logic;
using aux;
using static GestureSystem;
using static embedded_viewer.SheetViewer;
using System.Threading;
using RevisionStory;
using UnityEngine;
using UnityEngine.UI;
using view360;
using ui5;
using UIConnection;
using embedded_viewer;

namespace embedded_viewer
{
	public class EmbeddedViewerUI : Screen5
	{
		[Header("general")]
		[SerializeField] public GestureSystem2 gestureSystem;

		[SerializeField] public IndependentUI    independent;
		[SerializeField] public DependentUI      modeDependentToolbars;
		[SerializeField] public GameObject       revisionHistoryContent;
		[SerializeField] public RevisionsStoryTable revisionStoryTablePrefab;

		[Header("sheet")]
		[SerializeField] public Transform                       sheetPresenterParent;
		[SerializeField] public AnySheetPresenterUI             sheetPresenterPrefab;
		[SerializeField] public SheetViewer.ModeData            sheetModeData;
  
		[Header("img")]
		[SerializeField] public BaseImagePresenterUI            imageBaseUI;
		[SerializeField] public Image                           img;
    
		[SerializeField] public ImageGestureHandler5            imgGestureHandler;
		[SerializeField] public ImageViewer.ModeData            imgModeData;
    
		[Header("img 360")]
		[SerializeField] public BaseImagePresenterUI            image360BaseUI;
		[SerializeField] public RectTransform                   rawImage360Container;
		[SerializeField] public RawImage                        img360;
    
		[SerializeField] public View360GestureHandler           img360GestureHandler;
		[SerializeField] public Image360Viewer.ModeData         img360ModeData;

		/// <summary>
		/// Screen state changes need no work here; the wiring is done through Init and
		/// DependentUI.Connect instead.
		/// </summary>
		protected override void ProcessStateChanging (ScreensEnum from, ScreensEnum to)
		{
		
		}

		/// <summary>
		/// Call this once before DependentUI.Connect; it creates the presenters that Connect relies
		/// on.
		/// </summary>
		public void Init(){
			modeDependentToolbars.Init();
		}
	}
	
	[Serializable]
	public class DependentUI
	{
		[SerializeField] Text             docName;
		[SerializeField] Button           refresh;
		[SerializeField] ButtonToggle5    revisions;
		[SerializeField] Button           export;
		[SerializeField] ButtonToggle5    makeAvaliableOffline;
		[SerializeField] Button           turnInto2d;
		[SerializeField] Button           showAs2d;
		[SerializeField] Button           showInCdeGallery;
	
		[SerializeField] ImageToolbar     imageToolbar;
		[SerializeField] ImageToolbar360  imageToolbar360;
		[SerializeField] SheetToolbar     sheetToolbar;

		[SerializeField] ToggleActive5    historyGameObject;
		[SerializeField] ToggleActive5    historyOldHighlight;
		[SerializeField] ToggleActive5    offlinePanel;
		[SerializeField] OfflineLayoutUI  offileLayout;

		TextPresenter           namePS;

		VisibilityPresenter     offlinePS;
		VisibilityPresenter     historyOldHighlightPS;
		VisibilityPresenter     historyGameObjectPS;

		IconBtnPresenter        exportPS;
		IconBtnPresenter        refreshPS;
		IconTogglePresenter     revisionsPS;
		IconTogglePresenter     maoPS;
		IconBtnPresenter        turnInto2dPS;
		IconBtnPresenter        showAs2dPS;
		IconBtnPresenter        showInCdeGalleryPS;

		/// <summary>
		/// Derives the shown document name from a name property and an optional latest-revision
		/// flag. The result is recomputed whenever either source changes.
		/// </summary>
		class NameConnection
		{
			IGetEventedProperty<string> stringProp;
			IGetEventedProperty<bool?> isLatestRevisionProp;
			EventedProperty<string> result;
      
			/// <summary>
			/// Rich-text colour in hex RGBA, used only for the old-version tag.
			/// </summary>
			const string color = "#FF8C19FF";
      
			public IGetEventedProperty<string> NameProp => result;

			public NameConnection(IGetEventedProperty<string> stringProp, IGetEventedProperty<bool?> isLatestRevisionProp = null) {
				this.stringProp = stringProp;
				this.isLatestRevisionProp = isLatestRevisionProp;

				// With no flag given, a fixed true property is used, so the name shows untagged
				// and Refresh can read Value without a null check.
				if (this.isLatestRevisionProp == null)
					this.isLatestRevisionProp = new EventedProperty<bool?>(true);
        
				result = new EventedProperty<string>("");
				Init();
			}

			/// <summary>
			/// Refresh runs once here so that result holds the derived name before any change event
			/// fires.
			/// </summary>
			void Init() {
				stringProp.OnChanged += val => Refresh();
				isLatestRevisionProp.OnChanged += val => Refresh();
				Refresh();
			}
      
			void Refresh() {
				// A bool? compared with false matches only false. Null (unknown) and true both
				// take the else branch. Example: name "Plan A" with flag false becomes
				// "<color=#FF8C19FF>[...]</color> Plan A", where the bracket holds the old-version
				// text.
				if(isLatestRevisionProp.Value == false)
					result.Value = $"<color={color}>[{UserText.OLD_VERSION}]</color> {stringProp.Value}";
				else
					result.Value = stringProp.Value;
			}
		}
  
		/// <summary>
		/// The toolbars initialise first, then every presenter is built over its serialized
		/// control.
		/// </summary>
		public void Init() {
			sheetToolbar.Init();
			imageToolbar.Init();
			imageToolbar360.Init();

			namePS = new(docName);

			offlinePS = new(offlinePanel);
			historyOldHighlightPS = new(historyOldHighlight);
			historyGameObjectPS = new(historyGameObject);

			exportPS = new(export);
			refreshPS = new(refresh);
			revisionsPS = new(revisions);
			maoPS = new(makeAvaliableOffline);

			turnInto2dPS = new(turnInto2d);
			showAs2dPS = new(showAs2d);
			showInCdeGalleryPS = new(showInCdeGallery);
		}

		/// <summary>
		/// Passing null binds every presenter to null and makes each toolbar hide its container. A
		/// non-null connection with some null members leaves only those presenters unbound.
		/// </summary>
		public void Connect(DependentUIConnection connection) {
			// A fresh NameConnection is built on every Connect with non-null text.
			// isLatestRevision may still be null here, and NameConnection then treats the document
			// as the latest revision.
			namePS.Connect(connection?.text != null ? new NameConnection(connection.text, connection.isLatestRevision).NameProp : null);
			offileLayout.Connect(connection?.offlineSyncDate != null ? new LastSyncDateConnection(connection.offlineSyncDate).NameProp : null);
			offlinePS.Connect(connection?.isOffline);
			// The old-revision highlight follows isLatestRevision through an EventedPropObserver
			// built with false. Without a revision flag the highlight presenter gets null.
			historyOldHighlightPS.Connect(connection?.isLatestRevision != null ? new EventedPropObserver<bool?>(false, connection.isLatestRevision) : null);
			historyGameObjectPS.Connect(connection?.revisionsPanelVisible);
			exportPS.Connect(connection?.export);
			refreshPS.Connect(connection?.refresh);
			revisionsPS.Connect(connection?.revisions);
			maoPS.Connect(connection?.makeAvaliableOffline);
			turnInto2dPS.Connect(connection?.turnInto2d);
			showAs2dPS.Connect(connection?.showAs2d);
			showInCdeGalleryPS.Connect(connection?.showInCdeGallery);
			
			imageToolbar.Connect(connection?.imageToolbarConnection);
			imageToolbar360.Connect(connection?.imageToolbar360Connection);
			sheetToolbar.Connect(connection?.sheetToolbarConnection);
		}
	}

	[Serializable]
	public class IndependentUI
	{
		/// <summary>
		/// These buttons have no presenters, and Connect never rebinds them.
		/// </summary>
		[SerializeField] public Button           exit;
		[SerializeField] public Button           next;
		[SerializeField] public Button           previous;
	}
	
	[Serializable]
	public class SheetToolbar
	{
		[SerializeField] ToggleActive5     container;
		[SerializeField] Button            prevPage;
		[SerializeField] Button            nextPage;
		[SerializeField] InputField        input;
		[SerializeField] Text              totalPages;
		[SerializeField] Button            zoomIn;
		[SerializeField] Button            fitToScreen;
		[SerializeField] Button            zoomOut;

		/// <summary>
		/// Displays the total page count through FormatTotalPages rather than as raw text.
		/// </summary>
		FormattedTextPresenter<int?>     totalPagesPS;
		IconBtnPresenter                 prevPagePS;
		IconBtnPresenter                 nextPagePS;
		IconBtnPresenter                 zoomInPS;
		IconBtnPresenter                 fitToScreenPS;
		IconBtnPresenter                 zoomOutPS;
		
		/// <summary>
		/// Binds the page input field to the current page and to the handler for numbers the user
		/// types.
		/// </summary>
		NumericInputPresenter currentPageInputPS;
		
		public void Init() {
			prevPagePS = new(prevPage);
			nextPagePS = new(nextPage);

			zoomInPS = new(zoomIn);
			fitToScreenPS = new(fitToScreen);
			zoomOutPS = new(zoomOut);
			totalPagesPS = new(totalPages);

			currentPageInputPS = new(input);
		}

		public void Connect(SheetToolbarConnection connection) {
			// The toolbar is visible only while a connection exists, but its presenters are still
			// connected, to null, when it is hidden.
			container.SetState(connection != null);
			totalPagesPS.Connect(connection?.totalPages, FormatTotalPages);
			prevPagePS.Connect(connection?.prevPage);
			nextPagePS.Connect(connection?.nextPage);
			zoomInPS.Connect(connection?.zoomIn);
			fitToScreenPS.Connect(connection?.fitToScreen);
			zoomOutPS.Connect(connection?.zoomOut);
			// Both arguments become null together when connection is null.
			currentPageInputPS.Connect(connection?.currentPage, connection?.UserEnteredPageHandler);
		}

		/// <summary>
		/// Example: 12 gives "/ 12". A null count gives an empty string, so the label stays blank
		/// until the page count is known.
		/// </summary>
		private static string FormatTotalPages(int? totalPagesCount) => totalPagesCount.HasValue ? $"/ {totalPagesCount.Value}" : string.Empty;
	}
	
	[Serializable]
	public class ImageToolbar
	{
		[SerializeField] ToggleActive5     container;
		[SerializeField] Button            zoomIn;
		[SerializeField] Button            fitToScreen;
		[SerializeField] Button            zoomOut;
		[SerializeField] Button            viewAs360Image;

		IconBtnPresenter                 zoomInPS;
		IconBtnPresenter                 zoomOutPS;
		IconBtnPresenter                 fitToScreenPS;
		IconBtnPresenter                 viewAs360ImagePS;
		
		public void Init() {
			zoomInPS = new(zoomIn);
			zoomOutPS = new(zoomOut);
			viewAs360ImagePS = new(viewAs360Image);
			fitToScreenPS = new(fitToScreen);
		}

		public void Connect(ImageToolbarConnection connection) {
			// Shown only in regular-image mode, when a connection is supplied. The presenters
			// still receive null members when it is hidden.
			container.SetState(connection != null);
			zoomInPS.Connect(connection?.zoomIn);
			fitToScreenPS.Connect(connection?.fitToScreen);
			zoomOutPS.Connect(connection?.zoomOut);
			viewAs360ImagePS.Connect(connection?.viewAs360Image);
		}
	}
	
	[Serializable]
	public class ImageToolbar360
	{
		[SerializeField] ToggleActive5     container;
		[SerializeField] Button            zoomIn;
		[SerializeField] Button            zoomOut;
		[SerializeField] Button            viewAsRegularImage;
		[SerializeField] ButtonToggle5     gyroToggle;

		IconBtnPresenter                 zoomInPS;
		IconBtnPresenter                 zoomOutPS;
		IconBtnPresenter                 viewAsRegularImagePS;
		IconTogglePresenter                 gyroTogglePS;
		
		public void Init() {
			zoomInPS = new(zoomIn);
			zoomOutPS = new(zoomOut);
			viewAsRegularImagePS = new(viewAsRegularImage);
			gyroTogglePS = new(gyroToggle);
		}

		public void Connect(ImageToolbar360Connection connection) {
			// Same show-and-bind pattern as the other toolbars. The gyro control is a toggle
			// presenter, so it reflects state rather than firing a single action.
			container.SetState(connection != null);
			zoomInPS.Connect(connection?.zoomIn);
			zoomOutPS.Connect(connection?.zoomOut);
			viewAsRegularImagePS.Connect(connection?.viewAsRegularImage);
			gyroTogglePS.Connect(connection?.gyroToggle);
		}
	}

	/// <summary>
	/// Pairs a viewer payload of any type with a Page. Both properties can be set only through the
	/// constructor. default(SheetViewerInput&lt;DATA&gt;) leaves both properties at their defaults.
	/// </summary>
	public struct SheetViewerInput<DATA>
	{
		public DATA data { get; private set; }
		public Page page { get; private set; }

		public SheetViewerInput(DATA data, Page page)
		{
			this.data = data;
			this.page = page;
		}
	}
}
