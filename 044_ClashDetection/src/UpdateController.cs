/*
 * Holds several UI pieces for issue markup editing. OtherMarkupsController draws the markups of
 * other issues on the current sheet as a semi-transparent overlay, driven by a presets drop-down
 * and by two settings events. PresetForDropDown feeds that drop-down. SceneLoaderMode and
 * TakingShotAt3D are markup modes that claim every mode click and gesture while they wait on a
 * scene load or take a screenshot. The remaining classes place a handle, size a stamp, block
 * clicks behind a screenshot panel, and gate a gesture handler behind an IsActive switch. In
 * OtherMarkupsController, Init must run before Start and Refresh, and Close undoes the
 * subscriptions that Refresh makes.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using markup;
using issue;
using iGUI;
using markup.create;

/// <summary>
/// Keeps the sheet, view and current issue from the last Refresh so that later drop-down selections
/// and visibility changes can rebuild the overlay without new arguments.
/// </summary>
public class OtherMarkupsController : MonoBehaviour {
	[SerializeField] private iGUIElement container = null;
	[SerializeField] private iGUIElement presetsDropDownContainer = null;
	[SerializeField] private PresetsDropDown presetsDropDown = null;
	[SerializeField] private ui.common.ToggleButton showOtherMarkups = null;
	[Space]
	[SerializeField] private iGUIElement markupsTransparencySliderContainer = null;
	[SerializeField] private ui.FloatHorizontalSliderExtented markupsTransparencySliderUI = null;
	[SerializeField] private iGUIActionSliderValueChanged2 markupsTransparencySliderStrokeUpdater = null;
	[SerializeField] private RegularMarkupsView markupsTransparentView = null;

	private MarkupsTransparencySliderLogicIGUI markupsTransparencySlider;

	/// <summary>
	/// Passed to the drop-down as the number of entries shown at once.
	/// </summary>
	private int dropDownVisibleItems = 8;
	/// <summary>
	/// Read through the singleton on every access, so each use sees whatever settings object is
	/// current at that moment.
	/// </summary>
	private settings.ApplicationOptions settings => Singleton<SettingsService>.Instance.CurrentSettings;

	private issue.filter.IssueFilteringCore filteringCore;
	private MarkerComponent currentIssue;
	private ralveto.Project.Sheet sheetDocument;
	private ISheetView sheetView;
	private Rect? customVectorDocumentViewportUIRect;

	/// <summary>
	/// Builds the filtering core and the slider logic, then wires the drop-down and toggle button.
	/// Calling it twice adds the drop-down and button handlers a second time.
	/// </summary>
	public void Init(MarkupsViewDecorator.TextureType texturetype) {
		filteringCore = new issue.filter.IssueFilteringCore();
		markupsTransparentView.Init(texturetype);
		// The slider logic gets a getter, a setter and a way to subscribe to change notifications,
		// all bound to the edit-markups transparency setting.
		markupsTransparencySlider = new MarkupsTransparencySliderLogicIGUI(
			() => settings.OtherMarkupsTransparencyEditMarkups,
			val => {
				settings.OtherMarkupsTransparencyEditMarkups = val;
			},
			act => {
				settings.OnOtherMarkupsTransparencyEditMarkupsChanged +=
				act;
			}
		);
		// Choosing a preset rebuilds the overlay from the cached Refresh state.
		presetsDropDown.OnUserSelectedItem += RefreshMarkups;
		// The click only flips the setting. The visual update comes from the OnChanged handler
		// added in Subscribe, so before Refresh or after Close the button changes the setting
		// without redrawing anything.
		showOtherMarkups.clickCallback += () => {
			settings.ShowOtherMarkupsInEditMarkups.Value = !settings.ShowOtherMarkupsInEditMarkups.Value;
		};
	}
	/// <summary>
	/// Relies on Init having created markupsTransparencySlider. If Init runs later than Start, this
	/// line throws.
	/// </summary>
	void Start() => markupsTransparencySlider.SetSlider(markupsTransparencySliderUI, markupsTransparencySliderStrokeUpdater);

	/// <summary>
	/// Order matters here. State is cached first, opacity is applied, filters are refreshed and the
	/// drop-down is rebuilt. HandleVisibilityChanged runs last because it calls RefreshMarkups,
	/// which reads all of these.
	/// </summary>
	public void Refresh(OpenData.IssueObject issueWrapper, ralveto.Project.Sheet sheetDocument, ISheetView sheetView, Rect? customVectorDocumentViewportUIRect) {
		// Subscribe removes the handlers before adding them, so repeated Refresh calls keep one
		// subscription each.
		Subscribe();
		// A null wrapper leaves currentIssue null, and then no issue is excluded from the overlay.
		currentIssue = null;
		if (issueWrapper != null) {
			currentIssue = issueWrapper.issue;
		}
		this.sheetDocument = sheetDocument;
		this.sheetView = sheetView;
		this.customVectorDocumentViewportUIRect = customVectorDocumentViewportUIRect;
		// The setting event only fires on change, so the stored transparency is pushed to the view
		// explicitly here.
		HandleTransparencyChanged(settings.OtherMarkupsTransparencyEditMarkups);
		RefreshFilteringCore(filteringCore);
		RefreshPresetsDropDown(presetsDropDown, dropDownVisibleItems);
		HandleVisibilityChanged(settings.ShowOtherMarkupsInEditMarkups.Value);
	}

	/// <summary>
	/// Toggles the whole panel and the overlay view together. refreshRect re-lays out the container
	/// after the change.
	/// </summary>
	public void SetVisible(bool value) {
		container.enabled = value;
		markupsTransparentView.Visible = value;
		container.refreshRect();
	}

	/// <summary>
	/// Detaches only the settings handlers. The drop-down and button callbacks added in Init stay
	/// attached.
	/// </summary>
	public void Close() => Unsubscribe();
	private void Subscribe() {
		Unsubscribe();
		settings.ShowOtherMarkupsInEditMarkups.OnChanged += HandleVisibilityChanged;
		settings.OnOtherMarkupsTransparencyEditMarkupsChanged += HandleTransparencyChanged;
	}
	private void Unsubscribe() {
		settings.ShowOtherMarkupsInEditMarkups.OnChanged -= HandleVisibilityChanged;
		settings.OnOtherMarkupsTransparencyEditMarkupsChanged -= HandleTransparencyChanged;
	}

	public void SetImageRect(Rect rect) => markupsTransparentView.SetImageRect(rect);

	private void RefreshMarkups() => RefreshMarkups(currentIssue, sheetDocument, sheetView, settings.ShowOtherMarkupsInEditMarkups.Value, customVectorDocumentViewportUIRect);

	/// <summary>
	/// Collects markup packs from matching issues and either draws them or clears the view. A
	/// preset with a core applies its filter to the local filteringCore and scans Markers2 issues.
	/// The custom entry has no core and instead uses GUIMarkersList6 entries with their own
	/// isFiltered flag. In both paths the current issue and issues from other sheets are skipped,
	/// and a null sheetDocument collects nothing.
	/// </summary>
	private void RefreshMarkups(MarkerComponent currentIssue, ralveto.Project.Sheet sheetDocument, ISheetView sheetView, bool settingIsOn, Rect? customVectorDocumentViewportUIRect) {
		var packs = new List<IMarkupsPack>();
		var selectedPreset = presetsDropDown.SelectedItem;

		// With no selection or the setting off, packs stays empty, so the view is cleared below.
		if (selectedPreset != null && settingIsOn) {
			if (selectedPreset.core != null) {
				var selectedPresetCore = selectedPreset.core;
				// Overwrites the core's filter state with the preset before any issue is matched.
				filteringCore.ApplyPreset(selectedPresetCore.filteringPreset, null);
				var issuesList = Markers2.Instance.issues;
				if (sheetDocument != null) {
					var uuid = sheetDocument.UUID;
					foreach (var otherIss in issuesList) {
						if (IsOtherIssueCreatedOnSheet(currentIssue, otherIss, uuid) && filteringCore.MatchFilter(otherIss)) {
							var markupsPack = otherIss.selectedMarkups.markupsOverSheet;
							if (markupsPack != null) {
								packs.Add(markupsPack);
							}
						}
					}
				}
			} else {
				// Custom filter entry: reuses whatever filtering the markers list has already
				// applied, rather than a preset.
				var issuesList = GUIMarkersList6.Instance.MarkersList;
				if (sheetDocument != null) {
					var uuid = sheetDocument.UUID;
					foreach (var otherIss in issuesList) {
						var comp = otherIss.markerComponent;
						if (IsOtherIssueCreatedOnSheet(currentIssue, comp, uuid) && !otherIss.isFiltered) {
							var markupsPack = comp.selectedMarkups.markupsOverSheet;
							if (markupsPack != null) {
								packs.Add(markupsPack);
							}
						}
					}
				}
			}
		}

		// A null sheetView also clears the overlay, because unpacking needs its extents.
		if (packs.Count > 0 && sheetView != null) {
			var rawData = new List<IRawData>();
			foreach (var item in packs) {
				// Each pack is unpacked against the sheet extents, and the results of all packs
				// are concatenated into one list for a single view refresh.
				var dataBlock = item.Unpack(sheetView.SheetExtents);
				rawData.AddRange(dataBlock);
			}

			markupsTransparentView.Refresh(rawData, sheetView.GetVectorTexureView(), sheetView.GetDocumentRect(), customVectorDocumentViewportUIRect);
		} else {
			markupsTransparentView.Clear();
		}
	}

	/// <summary>
	/// Shows or hides the drop-down and slider together with the toggle state, then rebuilds the
	/// overlay so it follows the setting.
	/// </summary>
	private void HandleVisibilityChanged(bool show) {
		// The toggle uses state 1 for on and 0 for off.
		showOtherMarkups.CurrentState = show ? 1 : 0;
		presetsDropDownContainer.enabled = show;
		markupsTransparencySliderContainer.enabled = show;
		RefreshMarkups();
		container.refreshRect();
	}
	/// <summary>
	/// Transparency is a percentage turned into opacity. For example, 0 gives 1, 25 gives 0.75 and
	/// 100 gives 0. Values outside 0 to 100 give opacity outside 0 to 1.
	/// </summary>
	private void HandleTransparencyChanged(float transparency) {
		markupsTransparentView.SetMarkupsOpacity(
			1 - transparency / 100f
		);
	}

	/// <summary>
	/// Entry 0 is always the custom filter, so every preset moves up by one. A current preset index
	/// of 2 selects entry 3, and a negative index leaves entry 0 selected.
	/// </summary>
	private static void RefreshPresetsDropDown(PresetsDropDown presetsDropDown, int dropDownVisibleItems) {
		var selectedItemIndex = 0;
		var items = LSingleton<issue.filter.IssueFilteringHost>.Instance.GetCopyOfCurrentPresets(out var currentPresetIndex)
			.ConvertAll(core => new PresetForDropDown(core));
		items.Insert(0, new PresetForDropDown(UserText.CustomFilter));
		if (currentPresetIndex >= 0) {
			selectedItemIndex = currentPresetIndex + 1;
		}
		presetsDropDown.Refresh(items, dropDownVisibleItems, selectedItemIndex, false);
	}

	/// <summary>
	/// True when the marker is not the current issue and the helper reports it was created on the
	/// given sheet. The first check also passes when there is no current issue.
	/// </summary>
	private static bool IsOtherIssueCreatedOnSheet(MarkerComponent currentIssue, MarkerComponent issue, string sheetUuid) {
		return
			(currentIssue == null || currentIssue != issue)
			&& MarkersHelperShared.IsMarkerCreatedOnSheet(issue.data, sheetUuid);
	}
	/// <summary>
	/// Refreshes all filters in the core before the drop-down and overlay use it.
	/// </summary>
	private static void RefreshFilteringCore(issue.filter.IssueFilteringCore core) {
		core.RefreshAllFilters();
	}
}

/// <summary>
/// Drop-down entry that wraps either a preset or a plain label. The name comes from the preset when
/// core is set, otherwise from customName.
/// </summary>
public class PresetForDropDown : IGotName {
	public issue.PresetCore core { get; private set; }
	/// <summary>
	/// Stays empty for preset entries, since those names come from core.
	/// </summary>
	string customName = string.Empty;

	string IGotName.nameStr { get => core != null ? core.nameStr : customName; }

	public PresetForDropDown(issue.PresetCore core) {
		this.core = core;
	}
	public PresetForDropDown(string customName) {
		this.core = null;
		this.customName = customName;
	}
}

public class PresetsDropDown : OneSelectToggleList<PresetForDropDown> { }
/// <summary>
/// Markup mode that loads the 3D scene on Activate and raises OnFinish with true only when the
/// loader reports Loaded. Close clears listeners, so a load that completes afterwards notifies no
/// one. While active, it reports every mode click and gesture as handled.
/// </summary>
public class SceneLoaderMode : IMarkupMode {
	public IGetEventedProperty<bool> IsUndoRedoAvaliable { get => TypeHelperShared.FALSE_PROP; }

	public event Action<bool> OnFinish;

	public bool IsAttachmentOrPhotoTakeAvaliable => false;
	public bool IsPosition3DIssueMode => false;
	public bool IsPin2DMode => false;
	public bool IsAllowsOtherSheetMarkups => false;
	public bool IsAllowsPinChange => false;
	public bool IsAllowsHalftone => false;

	public void Activate() {
		Scene3DHelper.LoadTheSceneIfNotLoaded(HandleLoaded, false);
	}
	public void Close() {
		OnFinish = null;
	}
	/// <summary>
	/// Any loader state other than Loaded is reported as false.
	/// </summary>
	void HandleLoaded(SceneLoader.StateEnum state) {
		OnFinish?.Invoke(state == SceneLoader.StateEnum.Loaded);
	}

	/// <summary>
	/// Neither flag is changed in this class, so every Override method and every bool gesture
	/// method returns true.
	/// </summary>
	bool overrideModesClick = true;
	bool gesturesConsumed = true;

	public bool OverrideArrowModeClicked() { return overrideModesClick; }
	public bool OverrideDeafultModeClicked() { return overrideModesClick; }
	public bool OverrideCancelAllClicked() { return overrideModesClick; }
	public bool OverrideFinishAllClicked() { return overrideModesClick; }

	public bool OverridePinModeClicked() { return overrideModesClick; }
	public bool OverrideChangingImageByPhotoOrAttach(issue.TextureInfo info) { return overrideModesClick; }
	public bool OverrideTakeSceneScreenshotClicked() { return overrideModesClick; }
	public bool OverrideTextModeClicked() { return overrideModesClick; }
	public bool OverrideLineModeClicked() { return overrideModesClick; }
	public bool OverrideCalloutModeClicked() { return overrideModesClick; }
	public bool OverrideRectModeClicked() { return overrideModesClick; }
	public bool OverridePenModeClicked() { return overrideModesClick; }
	public bool OverridePolygonModeClicked() { return overrideModesClick; }
	public bool OverridePolylineModeClicked() { return overrideModesClick; }
	public bool OverrideCropModeClicked() { return overrideModesClick; }
	public bool OverrideEllipseModeClicked() { return overrideModesClick; }

	public bool BlockMouseDown(Vector2 mouse) { return gesturesConsumed; }
	public bool Click(Vector2 mouse) { return gesturesConsumed; }
	public bool DoubleClick(Vector2 mouse) { return gesturesConsumed; }
	public void Drag(Vector2 mouseFrom, Vector2 delta) { }
	public bool DragStart(Vector2 mouseFrom, Vector2 delta) { return gesturesConsumed; }
	public void FinishDrag(bool canceled) { }
	public bool Hover(Vector2 mouse) { return gesturesConsumed; }
	public bool PressPrimary(Vector2 mouse) { return gesturesConsumed; }
	void IGestureHandler2.PressUpPrimary() { return; }
	public bool RightClick(Vector2 mouse) { return gesturesConsumed; }
	public bool ZoomGesture(Vector2 center, float value) { return gesturesConsumed; }
	public bool Wheel(Vector2 center, float value) { return gesturesConsumed; }
	bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) { return gesturesConsumed; }
	void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) { return; }
	void IGestureHandler2.FinishPan() { return; }
	bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) { return gesturesConsumed; }
	void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) { return; }
	void IGestureHandler2.FinishDragSecondary(bool canceled) { return; }

	public void HandleDeletingMarkupViaHistory(IEditableMarkup shape) { }
	public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos) { }
	public void Tick() { }
	public void HandlePhotoMode(bool v) { }
	/// <summary>
	/// Returns null rather than an empty sequence. PasteMarkups below does the same.
	/// </summary>
	public IEnumerable<IEditableMarkup> GetSelectedMarkups() { return null; }
	public List<IEditableMarkup> PasteMarkups() { return null; }
	/// <summary>
	/// True here, while TakingShotAt3D returns false.
	/// </summary>
	public bool IgnoresProgressScreenStateChange() { return true; }
}
/// <summary>
/// Places a handle on an image from a relative position and shows or hides its inner panel.
/// </summary>
public class SnappingSheetHandle : MonoBehaviour {
	[SerializeField] private iGUIPanel container = null;
	[SerializeField] private iGUIPanel subElem = null;

	public void Toggle(bool selected) {
		subElem.enabled = selected;
	}

	public void SetPosition(Vector2 pos, Vector2 imgSize) {
		container.setPosition(relative2gui(pos, imgSize));
	}

	/// <summary>
	/// Both components are multiplied by the width imgSize.x. Then y is flipped against the height,
	/// both are rounded up, and values within 2 pixels of zero snap to 0. For example, (0.5, 0.25)
	/// on an 800x600 image gives (400, 200), which flips to (400, 400). (0.001, 0.74875) gives x
	/// ceil(0.8)=1 and y 600-599=1, and both snap to 0.
	/// </summary>
	protected Vector2 relative2gui(Vector2 relative, Vector2 imgSize) {
		var guiPos = relative * imgSize.x;

		guiPos.y = imgSize.y - guiPos.y;
		guiPos.x = Mathf.Ceil(guiPos.x);
		guiPos.y = Mathf.Ceil(guiPos.y);

		if (guiPos.x >= -2 && guiPos.x <= 2) {
			guiPos.x = 0;
		}
		if (guiPos.y >= -2 && guiPos.y <= 2) {
			guiPos.y = 0;
		}

		return guiPos;
	}
}
/// <summary>
/// Shows a coloured stamp label and widens its container to fit the text plus padding.
/// </summary>
public class StampIGUI : MonoBehaviour {
	[SerializeField] private ui.common.Element stampStrokeAndText = null;
	[SerializeField] private iGUIElement widthReciever = null;
	/// <summary>
	/// Padding added to the measured text width. For example, text that measures 40 gives a width
	/// of 56.
	/// </summary>
	[NonSerialized] private int additionalWidth = 16;

	/// <summary>
	/// Reused for each measurement so no new GUIContent is created per call.
	/// </summary>
	private GUIContent contentCache = new GUIContent();

	/// <summary>
	/// Applies one colour to both the label and the background, sets the text, then resizes.
	/// </summary>
	public void Refresh(string abr, vim.ColorTypeEnum Color) {
		var nativeColor = ColorsDef.ConvertToColor(Color);
		stampStrokeAndText.labelColor = nativeColor;
		stampStrokeAndText.backgroundColor = nativeColor;
		stampStrokeAndText.label.text = abr;
		RefreshStampWidth();
	}

	[ContextMenu("RefreshStampWidth")]
	protected void RefreshStampWidth() {
		widthReciever.positionAndSize.width = additionalWidth + CalculateWidth(stampStrokeAndText.label.text);
		widthReciever.refreshRect();
	}

	/// <summary>
	/// Returns 0 when the element is missing, giving a width of only the 16 padding. Empty text
	/// returns the element's current width. Otherwise it returns the style's measured width of the
	/// text.
	/// </summary>
	private float CalculateWidth(string text) {
		if (stampStrokeAndText == null) {
			return 0;
		}
		if (string.IsNullOrEmpty(text)) {
			return stampStrokeAndText.positionAndSize.width;
		}
		contentCache.text = text;
		return stampStrokeAndText.Style.CalcSize(contentCache).x;
	}
}
/// <summary>
/// Screenshot panel with its buttons. Visible maps straight to the container's enabled flag.
/// </summary>
public class TakeSceneScreenshotForIssue : MonoBehaviour {
	[SerializeField] iGUIElement container = null;
	[SerializeField] public ui.common.Element cancelButton = null;
	[SerializeField] public ui.common.Element takeScreenshotButton = null;
	[SerializeField] public iGUIElement visibleOnScreenshotContainer = null;
	[SerializeField] public ui.common.ToggleButton visibleOnScreenshot = null;
	[SerializeField] ui.common.Area screenBlockClicksArea = null;

	public bool Visible { get => container.enabled; set => container.enabled = value; }

	void Awake() {
		screenBlockClicksArea.clickCallback += () => { }; // Needed to block mouse clicks
	}
}
/// <summary>
/// Markup mode that captures the screen as an issue texture. The constructor clears the current
/// layer, shows the bubble without animation when one is given, and calls DisableScreenshot.
/// Activate produces the texture, and Close hides the bubble and stops further results.
/// </summary>
public class TakingShotAt3D : IMarkupMode {
	bool closed;
	IContext context;
	BubbleWithData bubbleWithData;
	bool withPin;

	public IGetEventedProperty<bool> IsUndoRedoAvaliable { get => TypeHelperShared.FALSE_PROP; }

	public event Action<issue.TextureInfo> OnFinish;

	public bool IsAttachmentOrPhotoTakeAvaliable => false;
	public bool IsPosition3DIssueMode => false;
	public bool IsPin2DMode => false;
	public bool IsAllowsOtherSheetMarkups => false;
	public bool IsAllowsPinChange => false;
	public bool IsAllowsHalftone => false;

	bool overrideModesClick = true;
	bool gesturesConsumed = true;

	public TakingShotAt3D(IContext context, BubbleWithData bubbleWithData = null) {
		this.context = context;
		this.bubbleWithData = bubbleWithData;
		this.context.RefreshCurrentLayer(null);
		if (bubbleWithData != null) {
			bubbleWithData.SetVisible(true);
			bubbleWithData.SetAnimationState(false);
		}
		DisableScreenshot.Call();
	}

	public void Activate() {
		// Does nothing after Close or when no listener is attached. The pixels are read at the
		// moment Activate runs.
		if (!closed && OnFinish != null) {
			var result = Singleton<ScreenshotMaker>.Instance.ReadPixels();
			// The capture is scaled down only when it is larger than the issue limit.
			result = TextureOperations.Scale2FitIfLargerForIssue(result);
			// The background type records whether a bubble was shown during the capture.
			var backgroundType = bubbleWithData != null ?
				BackgroundType.EVVIREL_SCENE_3D_WITH_ISSUE_PIN :
				BackgroundType.EVVIREL_SCENE_3D_NO_ISSUE_PIN;
			var issueTexture = new issue.TextureInfo(new LocalTexture(result), backgroundType);
			OnFinish(issueTexture);
		}
	}
	/// <summary>
	/// Setting closed stops Activate even if a listener is added again later.
	/// </summary>
	public void Close() {
		bubbleWithData?.SetVisible(false);
		closed = true;
		OnFinish = null;
	}

	public bool OverrideArrowModeClicked() { return overrideModesClick; }
	public bool OverrideDeafultModeClicked() { return overrideModesClick; }
	public bool OverrideCancelAllClicked() { return overrideModesClick; }
	public bool OverrideFinishAllClicked() { return overrideModesClick; }

	public bool OverridePinModeClicked() { return overrideModesClick; }
	public bool OverrideChangingImageByPhotoOrAttach(issue.TextureInfo info) { return overrideModesClick; }
	public bool OverrideTakeSceneScreenshotClicked() { return overrideModesClick; }
	public bool OverrideTextModeClicked() { return overrideModesClick; }
	public bool OverrideLineModeClicked() { return overrideModesClick; }
	public bool OverrideCalloutModeClicked() { return overrideModesClick; }
	public bool OverrideRectModeClicked() { return overrideModesClick; }
	public bool OverridePenModeClicked() { return overrideModesClick; }
	public bool OverridePolygonModeClicked() { return overrideModesClick; }
	public bool OverridePolylineModeClicked() { return overrideModesClick; }
	public bool OverrideCropModeClicked() { return overrideModesClick; }
	public bool OverrideEllipseModeClicked() { return overrideModesClick; }

	public bool BlockMouseDown(Vector2 mouse) { return gesturesConsumed; }
	public bool Click(Vector2 mouse) { return gesturesConsumed; }
	public bool DoubleClick(Vector2 mouse) { return gesturesConsumed; }
	public void Drag(Vector2 mouseFrom, Vector2 delta) { }
	public bool DragStart(Vector2 mouseFrom, Vector2 delta) { return gesturesConsumed; }
	public void FinishDrag(bool canceled) { }
	public bool Hover(Vector2 mouse) { return gesturesConsumed; }
	public bool PressPrimary(Vector2 mouse) { return gesturesConsumed; }
	void IGestureHandler2.PressUpPrimary() { return; }
	public bool RightClick(Vector2 mouse) { return gesturesConsumed; }
	public bool ZoomGesture(Vector2 center, float value) { return gesturesConsumed; }
	public bool Wheel(Vector2 center, float value) { return gesturesConsumed; }
	bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) { return gesturesConsumed; }
	void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) { return; }
	void IGestureHandler2.FinishPan() { return; }
	bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) { return gesturesConsumed; }
	void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) { return; }
	void IGestureHandler2.FinishDragSecondary(bool canceled) { return; }

	public void HandleDeletingMarkupViaHistory(IEditableMarkup shape) { }
	public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? issuePosition3D) { }
	public void Tick() { }
	public void HandlePhotoMode(bool v) { }
	public IEnumerable<IEditableMarkup> GetSelectedMarkups() { return null; }
	public List<IEditableMarkup> PasteMarkups() { return null; }
	public bool IgnoresProgressScreenStateChange() { return false; }
}
/// <summary>
/// Wraps another handler and forwards input only while IsActive is true; otherwise bool methods
/// return false and void methods do nothing. IsActive starts false, so a new wrapper ignores gated
/// input until it is switched on.
/// </summary>
public class ToggleableGestureHandler : IAdvancedGestureHandler {
	IAdvancedGestureHandler internalHandler;

	public bool IsActive { get; set; }

	public ToggleableGestureHandler(IAdvancedGestureHandler internalHandler) {
		this.internalHandler = internalHandler;
	}

	public bool BlockMouseDown(Vector2 mouse) {
		if (!IsActive) return false;
		return internalHandler.BlockMouseDown(mouse);
	}

	public bool Click(Vector2 mouse) {
		if (!IsActive) return false;
		return internalHandler.Click(mouse);
	}
	public bool DoubleClick(Vector2 mouse) {
		if (!IsActive) return false;
		return internalHandler.DoubleClick(mouse);
	}
	public void Drag(Vector2 mouseFrom, Vector2 delta) {
		if (!IsActive) return;
		internalHandler.Drag(mouseFrom, delta);
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta) {
		if (!IsActive) return false;
		return internalHandler.DragStart(mouseFrom, delta);
	}
	public void FinishDrag() {
		if (!IsActive) return;
		internalHandler.FinishDrag();
	}
	public bool Hover(Vector2 mouse) {
		if (!IsActive) return false;
		return internalHandler.Hover(mouse);
	}
	public bool Press(Vector2 mouse) {
		if (!IsActive) return false;
		return internalHandler.Press(mouse);
	}
	/// <summary>
	/// Forwarded whatever IsActive is, so the inner handler always receives release events.
	/// </summary>
	public void PressUp() {
		internalHandler.PressUp();
	}
	/// <summary>
	/// Also forwarded regardless of IsActive.
	/// </summary>
	public bool RightClick(Vector2 mouse) {
		return internalHandler.RightClick(mouse);
	}
	public bool Wheel(Vector2 center, float value) {
		if (!IsActive) return false;
		return internalHandler.Wheel(center, value);
	}
	public bool ZoomGesture(Vector2 center, float value) {
		if (!IsActive) return false;
		return internalHandler.ZoomGesture(center, value);
	}
}
