/*
 * Holds the inspector-wired parts of a 2D sheet viewer (a regular and a compare presenter, markup
 * drawers, sheet links, issue pins, viewport buttons, the user avatar, offline panel and
 * back/forward buttons) and hands them to the mode logic. Init builds the two presenters, the
 * click handlers and the markups logic, then registers gesture blockers; Awake runs Init only when
 * the init guard says it is still needed. Most public methods pass viewport sizes, rects and
 * visibility flags to the subsystems. The regular presenter's view is the single target for
 * focusing, animating and mouse-to-sheet conversion. Update does work only while IsVisible is set.
 */
using aux;
using embedded_viewer;
using iGUI;
using static IglooIntegration.IglooInputHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using UI;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project;
using vim;
using Vector2 = UnityEngine.Vector2;
using IglooIntegration;
using ralveto;

namespace Split.SheetViewer
{
    /// <summary>
    /// Its lifecycle has two steps: Init (directly or from Awake) must run before any method that
    /// touches the presenters, the markups logic or offlinePS, since those are created only there.
    /// </summary>
    public class SheetViewerComponent : MonoBehaviour, ICompareCompatibleSheetViewerComponent
    {
        [SerializeField]
        public RectTransform rt;
        [Header("FullView-like components")]
        [SerializeField]
        private AnySheetPresenterUI comparePresenterView;
        [SerializeField]
        private AnySheetPresenterUI presenterView;
        [SerializeField]
        private markup.MarkupShapeDrawer5 markupsOpaqueView5;
        [SerializeField]
        private markup.MarkupShapeDrawer5 markupsTransparentView5;
        [SerializeField]
        private SheetCompareControlsUI sheetCompareControlsUI;
        [SerializeField]
        private SheetViewerIssuePins issuePins;
        [SerializeField]
        SheetContainer2D commonSheetContainer;
        [SerializeField]
        Sheet2SheetLinks sheet2sheetLinks;
        [SerializeField]
        private SheetViewportTo3DButtons sheetViewportButtons;
        [Space]
        [SerializeField]
        private GameObject offlinePanel;
        [SerializeField]
        private OfflineLayoutUI offlineLayout;
        [Space]
        [SerializeField]
        private GUIGesturesHandler guiBlockers;
        [SerializeField]
        private GUIGesturesHandler5 guiBlockers5;
        [Space]
        [SerializeField]
        private SheetUserPosition2D userPosition2D;
        [SerializeField]
        private SheetUserAvatar2DDragBehaviour userAvatarDragBehaviour;
        [SerializeField]
        private float userIconDragSmoothing = 0.65f;
        [SerializeField]
        private float userIconDragSmoothingDistThreshold = 3f;
        [Space]
        [SerializeField]
        private ui7.ToggleButton7 toggleBindSheetMovementButton;
        [SerializeField]
        private GameObject toggleBindSheetMovementButtonContainer;
        [Header("Navigation")]
        [SerializeField]
        private Button forwardButton;
        [SerializeField]
        private Text forwardButtonText;
        [SerializeField]
        private StaticTooltip forwardButtonTooltip;
        [SerializeField]
        private Button backButton;
        [SerializeField]
        private Text backButtonText;
        [SerializeField]
        private StaticTooltip backButtonTooltip;

        /// <summary>
        /// Init starts only when CheckCanBeginInit passes and calls SetInitDone at its end, so a
        /// second Init call (for example from Awake after an external Init) returns early.
        /// </summary>
        private readonly InitGuard initGuard = new InitGuard("SheetViewerComponent");

        [NonSerialized]
        public bool moveSheetOnMarkerSelect = true;

        public event Action OnUpdate;
        public bool IsVisible { get; set; }
        public GUIGesturesHandler GuiBlockers => guiBlockers;
        public GUIGesturesHandler5 GuiBlockers5 => guiBlockers5;
        public Sheet2SheetLinks Sheet2SheetLinks => sheet2sheetLinks;

        public SheetViewerIssuePins IssuePins => issuePins;

        public SheetCompareControlsUI SheetCompareControlsUI => sheetCompareControlsUI;
        public SheetViewportTo3DButtons SheetViewportButtons => sheetViewportButtons;

        public Button ForwardButton => forwardButton;
        public Button BackButton => backButton;

        public ui7.ToggleButton7 ToggleBindSheetMovementButton => toggleBindSheetMovementButton;
        public SheetUserPosition2D UserPosition2D => userPosition2D;
        public SheetUserAvatar2DDragBehaviour UserAvatarDragBehaviour => userAvatarDragBehaviour;
        public float UserIconDragSmoothing => userIconDragSmoothing;
        public float UserIconDragSmoothingDistThreshold => userIconDragSmoothingDistThreshold;
        public GameObject ToggleBindSheetMovementButtonContainer => toggleBindSheetMovementButtonContainer;

        /// <summary>
        /// Both properties read the presenters, which are null until Init has run.
        /// </summary>
        public IGetEventedProperty<bool> HasContentProp => Presenter.HasContent;
        public IGetEventedProperty<bool> HasCompareContentProp => ComparePresenter.HasContent;

        public AnySheetPresenter Presenter { get; private set; }
        public AnySheetPresenter ComparePresenter { get; private set; }
        public MarkupsSheetClickHandler MarkupsClickHandler { get; private set; }

        public SheetClusterClickHandler SheetClusterClickHandler { get; private set; }
        public SplitModeClickHandler ClickDetector { get; private set; }

        /// <summary>
        /// Set only by ActualizeDocumentViewportInSubsystems; markup display and mouse-to-sheet
        /// conversion both use the last value stored here.
        /// </summary>
        public Rect ViewportUiRect { get; private set; }

        MarkupsOnSheetViewLogic markupsOnSheetViewLogic;

        public void Init()
        {
            if (!initGuard.CheckCanBeginInit())
                return;
            ClickDetector = new SplitModeClickHandler(rt);
            offlinePS = new ui6Connection.VisibilityPresenter(offlinePanel);

            // REV-15261
            if (!comparePresenterView.name.Contains("Compare"))
            {
                // that's MRO, not really a fix, but just an awareness improvement
                comparePresenterView.name += " Sheet Compare";
            }
            ComparePresenter = new AnySheetPresenter(comparePresenterView, false, false);
            Presenter = new AnySheetPresenter(presenterView, true, true);
            var messageText = "something changed in sheet compare-regular hierarchy, comparison relies on siblings indexes, make sure it is working";
#pragma warning disable IDE0031
            // HandleCompareOrderChange swaps only sibling indexes 0 and 1. The check therefore
            // needs both views under one parent that has exactly two children. A mismatch is only
            // logged, and Init carries on.
            var areSiblingsAsExpected = comparePresenterView.transform.parent == presenterView.transform.parent && comparePresenterView.transform.parent.childCount == 2;
            if (!areSiblingsAsExpected)
            {
                Debug.LogError(messageText);
            }
#pragma warning restore IDE0031

            // The view is passed as a lambda, so the markups logic reads the presenter's current
            // sheet view on each use instead of the one present at Init time.
            markupsOnSheetViewLogic = new MarkupsOnSheetViewLogic(
                markupsOpaqueView5, markupsTransparentView5,
                () => CurrentSheetView, this);
            SheetClusterClickHandler = new SheetClusterClickHandler(() => moveSheetOnMarkerSelect = false);
            MarkupsClickHandler = new MarkupsSheetClickHandler(markupsOpaqueView5, markupsTransparentView5);
            sheetCompareControlsUI.SetCollapsed(true);
            // Null entries in the toolbar's blocker list are logged and left out, so the runtime
            // list never holds nulls.
            foreach (var gestureBlocker in Singleton<SuperTopToolbar>.Instance.gestureBlockers)
            {
                if (gestureBlocker != null)
                    guiBlockers.runtimeblockContainers.Add(gestureBlocker);
                else
                    Debug.LogError("one of supertop toolbar blockers is null");
            }
            // The bottom toolbar canvas and the compare controls area are added so gestures over
            // them are blocked from the sheet.
            guiBlockers5.AddCanvasBlocker(BottomToolbar_ui7.Instance.Canvas);
            guiBlockers5.AddBlocker(sheetCompareControlsUI.areaRect);

            sheet2sheetLinks.Init(MarkupsViewDecorator.TextureType.Normal);
            initGuard.SetInitDone();
            TypeHelperShared.LogTask("REV-24609");
        }

        private void Awake()
        {
            if (!initGuard.CheckMustBeInited())
                Init();
        }

        /// <summary>
        /// All four consumers get the same size. A size change that reached only some of them would
        /// leave the markups or links scaled differently from the sheet.
        /// </summary>
        public void ChangeViewport(Vector2 viewportUiSize)
        {
            Presenter.ChangeViewport(viewportUiSize);
            ComparePresenter.ChangeViewport(viewportUiSize);
            markupsOnSheetViewLogic.ChangeViewport(viewportUiSize);
            sheet2sheetLinks.ChangeViewport(viewportUiSize);
        }

        /// <summary>
        /// Null before Init, or while the presenter has no view. Every caller here checks for null
        /// before use.
        /// </summary>
        private ISheetView CurrentSheetView => Presenter?.sheetView;
        public IGestureHandler2 SheetHandler => CurrentSheetView;
        public ISheetView GetView() => CurrentSheetView;// for compare access only

        private ui6Connection.VisibilityPresenter offlinePS;

        /// <summary>
        /// offlinePS is created in Init, so this must be called after Init. The last-sync date is
        /// turned into a string property for the layout, and the panel's visibility follows
        /// isOffline.
        /// </summary>
        public void InitOfflineToolbar(
            IGetEventedProperty<bool> isOffline,
            IGetEventedProperty<DateTime?> offlineSyncDate)
        {
            offlineLayout.Connect((IGetEventedProperty<string>)new LastSyncDateConnection(offlineSyncDate)
                .NameProp);
            offlinePS.Connect(isOffline);
        }

        public void SetMarkupsControlForSheetView(ISheetPositionReciever control)
        {
            Presenter.AddPositionReciever(control);
        }

        public void HandleCompareOrderChange(bool compareToFront)
        {
            // In Unity UI a later sibling draws on top, so index 1 puts the compare view over the
            // regular one and index 0 puts it underneath.
            comparePresenterView.transform.SetSiblingIndex(compareToFront ? 1 : 0);
        }

        /// <summary>
        /// for now used only for overlay sheet, that do not have actual boards and just applies the focus command to another sheet,
        /// by transferring it directly to the native learned ISheetView
        /// </summary>
        public void ApplyFocusCommand(AnySheetPresenter.FocusCommand focusCommand, RectOffset margins)
        {
            AnySheetPresenter.ApplyFocusCommand(CurrentSheetView, focusCommand, margins);
        }

        private void Update()
        {
            if (!IsVisible)
                return;

            // Reset before OnUpdate, so a marker-select suppression set during one frame does not
            // carry into the next.
            moveSheetOnMarkerSelect = true;
            OnUpdate?.Invoke();
            userPosition2D.ManualUpdate();
            issuePins.ManualUpdate();
        }

        public void MoveSheetToMarkerPos(Vector2 pos)
        {
            // A zero position is treated as "no marker position" and ignored, as is a missing
            // view. For example, (0,0) never animates, while (0.3,0.7) animates when the flag is
            // set.
            if (moveSheetOnMarkerSelect && pos != Vector2.zero)
            {
                if (CurrentSheetView != null)
                    CurrentSheetView.AnimateToPosition(pos);
            }
        }

        public void ShowMarkupsOnSheet(
            List<IssueAndMarkupsPack> markupsOpaque,
            List<IssueAndMarkupsPack> markupsTransparent,
            bool animateTransparent,
            bool focusOnMarkups)
        {
            markupsOnSheetViewLogic.ShowMarkupsOnSheet(markupsOpaque, markupsTransparent,
                animateTransparent, focusOnMarkups, ViewportUiRect);
        }

        public void ClearMarkups()
        {
            ClearSheetMarkups();
        }

        private void ClearSheetMarkups()
        {
            markupsOnSheetViewLogic.ClearMarkups();
        }

        public void ToggleLinks(bool visibleInCurrentMode)
        {
            sheet2sheetLinks.Visible = visibleInCurrentMode;

            // REV-14692
            // we already set this already on Visible.Value in outside loop, but an actual view may be null in SS, so the link rect is not yet set
            // and will be not set, since originally SheetContainer only sets the link rect after view was created
            // thus it is quite complicated to fix, so we simply update it 'manually'
            if (sheet2sheetLinks.Visible && CurrentSheetView != null)
                sheet2sheetLinks.SetImageRect(CurrentSheetView.GetDocumentRect());
        }

        public void ToggleIssuesShields(bool visible)
        {
            issuePins.Visible = visible;
        }

        public void ToggleUserPosition(Sheet sheet, bool visible)
        {
            // On show, the sheet is set before the fixed viewport is checked against it. On hide,
            // the sheet is cleared before the avatar is hidden.
            if (visible)
            {
                userPosition2D.SetSheet(sheet);
                userPosition2D.ClearFixedViewportIfItDoesntBelongToSheet();
                userPosition2D.ToggleVisible(visible);
            }
            else
            {
                userPosition2D.SetSheet(null);
                userPosition2D.ToggleVisible(visible);
            }
        }

        public void ToggleViewports(bool visibleInCurrentMode)
        {
            // The buttons stay hidden whenever the loaded project has no scene, even if the
            // current mode asks for them.
            sheetViewportButtons.Visible = visibleInCurrentMode && LoadedProject.HasScene();
        }

        public void RefreshViewportShields(Sheet sheetDoc, ISheetView sheetView)
        {
            sheetViewportButtons.Refresh(sheetDoc, sheetView);
        }

        public void ClearViewportShields()
        {
            sheetViewportButtons.Clear();
        }

        public void FixUserPositionViewport(SViewPort viewPort)
        {
            userPosition2D.FixViewport(viewPort);
        }

        public void SetImageRect(in Rect rect)
        {
            // The same document image rect goes to markups, links and the common container, so all
            // three overlays stay aligned.
            markupsOnSheetViewLogic.SetImageRect(rect);

            sheet2sheetLinks.SetImageRect(rect);

            commonSheetContainer.SetSheetImageRect(rect);
        }

        public void ActualizeDocumentViewportInSubsystems(Rect vectorDocumentViewportUiRect)
        {
            // Stored first so that later calls to ShowMarkupsOnSheet and TransformMouseToSheet use
            // the new rect.
            ViewportUiRect = vectorDocumentViewportUiRect;
            markupsOnSheetViewLogic.SetVectorDocumentViewportUIRect(vectorDocumentViewportUiRect);
            sheet2sheetLinks.SetVectorDocumentViewportUIRect(vectorDocumentViewportUiRect);
        }

        public Vector2? TransformMouseToSheet(Vector2 mouse)
        {
            var sheetView = CurrentSheetView;
            if (sheetView == null)
                return null;
            // The result depends on ViewportUiRect, so a stale rect gives a wrong sheet position
            // rather than null.
            return SheetsHelper.TransformMouseToSheet(sheetView, mouse, ViewportUiRect);
        }

        public void RefreshNavigationButtons(string backText, string forwardText)
        {
            // A null or empty label hides its button and blanks the tooltip. For example, backText
            // "A-101" shows the back button, sets its label and formats the tooltip from
            // UserText.SheetsGoBack. Each direction is handled on its own.
            bool canGoBack = !string.IsNullOrEmpty(backText);
            backButton.gameObject.SetActive(canGoBack);
            backButtonText.text = backText;
            backButtonTooltip.Text = canGoBack ? string.Format(UserText.SheetsGoBack, backText) : string.Empty;
            bool canGoForward = !string.IsNullOrEmpty(forwardText);
            forwardButton.gameObject.SetActive(canGoForward);
            forwardButtonText.text = forwardText;
            forwardButtonTooltip.Text = canGoForward ? string.Format(UserText.SheetsGoForward, forwardText) : string.Empty;
        }
    }
}
