/*
 * Runs the ruler measurement screen in both desktop and VR modes. Awake builds the bottom-toolbar
 * connection and a camera inset. Start picks the VR or standard RulerWindowData, wires the close
 * and add-marker buttons and registers hotkeys. ProcessStateChanging turns screen switches into
 * the IsMinimized setter, which shows or hides the editor, canvas and toolbar link. While the
 * window is open, Update toggles the VR canvas on a controller press and switches camera
 * navigation off during a ruler drag. Adding a marker hides the toolbar and takes a GUI
 * screenshot, then creates an issue through a queued VR task or through the scene screen's issue
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using application.logic;
using aux;
using input2;
using input2.tools;
using iGUI;
using RulerSystem;
using settings;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ui5;
using ui7;
using vim;
using static vim.Marker;
using XR;
using Button = UnityEngine.UI.Button;
using Object = UnityEngine.Object;

public class RulerWindow : Screen5, IToggleConsumer, IConsumer
{
	[SerializeField]
	private RulerWindowData _standardData;

	[SerializeField]
	private RulerWindowData _vrData;

	[SerializeField]
	private VRGUI _vrGUi;

	private RulerWindowData _currentData;
	
	private BottomToolbar.Connection toolbarConnection;
	
	private EventedProperty<RectOffsetStruct> cameraConnection;
	
	/// <summary>
	/// Message and modal boxes open over the ruler without minimizing it; ProcessStateChanging only
	/// shows or hides the VR GUI for them.
	/// </summary>
	private HashSet<ScreensEnum> ignoreScreens = new HashSet<ScreensEnum> { ScreensEnum.MEASSAGE_BOX, ScreensEnum.MODAL_BOX };

	/// <summary>
	/// Starts true, so the first switch to RULER_SCREEN passes the setter's equality check and runs
	/// the opening branch.
	/// </summary>
	private bool _minimized = true;

	private ConsumersQueueAll queue;

	/// <summary>
	/// True only while the ruler is the current feature and RulerEditor reports a drag; Update uses
	/// it to turn camera navigation off.
	/// </summary>
	public static bool IsDragging() 
		=> Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.RULER_SCREEN && Singleton<RulerEditor>.Instance.IsDragging;

	protected override void Awake()
	{
		base.Awake();
		
		var view3d = new BottomToolbar.ViewBlock3D
		{
			visible = true,
			showIssueBubblesToggle3D = true,
			showGridsIn3D = true,
			walkVisible = true,
			gyroscopeVisible = true,
			viewpointVisible = true,
			cameraButtonsVisible = true
		};
		view3d.SetSceneButtonsVisible();

		toolbarConnection = new BottomToolbar.Connection
		{
			visible = true,
			view3D = view3d
		};
		
		cameraConnection = new();
		// Handed to CameraArea.ToggleHandler in ProcessStateChanging, which enables it only while
		// the window is open and not in VR.
		cameraConnection.Value = new RectOffsetStruct(0, 0, 81, 33);
	}

	protected override void Start()
	{
		base.Start();
		// Keyboard and gamepad canvas toggles are subscribed only in VR, and their handlers also
		// return early while minimized.
		if (IsVR())
		{
			Events.Subscribe<GamepadButtonsHolded>(GamePadHandler);
			Events.Subscribe<KeyboardButtonsDown>(KeyHandler);
		}

		// The editor, canvas and toolbar used below all come from this choice; GetHotkeys alone
		// reads _standardData directly.
		_currentData = IsVR() ? _vrData : _standardData;
		_currentData.AddMarkerButton.onCreateMarker += CreateNewIssueHandler;

		_currentData.CloseButton.onClick.AddListener(HandleClose);

		// A viewpoint created from the toolbar first records a statistic naming the ruler as
		// initiator.
		toolbarConnection.OnCreateViewpoint += () =>
		{
			Statistics.AddStat(StatActionType.CreateViewpoint, "initiator", "ruler");
			DocumentHelper.CreateNewViewpoint();
		};
		
		InitHotkeys();
	}
	
	private void HandleClose()
	{
		Singleton<FeaturesController>.Instance.RevertState();
	}

	protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
	{
		// A modal opening over the open ruler leaves it maximized, and in VR the VR GUI is shown
		// instead.
		if (!IsMinimized && ignoreScreens.Contains(to))
		{
			if (IsVR())
			{
				_vrGUi.ShowGUIFromRuler();
			}

			return;
		}

		// Closing such a modal returns to the ruler without changing its state and hides the VR
		// GUI again.
		if (!IsMinimized && ignoreScreens.Contains(from))
		{
			if (IsVR())
			{
				_vrGUi.HideGUIFromRuler();
			}

			return;
		}

		// Every other transition minimizes the window unless the target is the ruler screen, e.g.
		// RULER_SCREEN to another feature sets IsMinimized true.
		IsMinimized = to != ScreensEnum.RULER_SCREEN;
		
		// The camera inset is on only while the window is open on desktop.
		CameraArea.ToggleHandler(cameraConnection, !IsMinimized && !IsVR());
	}

	public void OnRulerProgressVisibilityChanged(bool progress)
	{
		// The toolbar is hidden while ruler progress shows; CallChange passes the new visibility
		// on.
		toolbarConnection.visible = !progress;
		toolbarConnection.CallChange();
	}
	

	public override bool IsMinimized
	{
		get => _minimized;
		set
		{
			// Assigning the current value does nothing, so the toolbar is connected or
			// disconnected once per real change.
			if (value == IsMinimized)
				return;

			var enable = !value;
			
			if (IsVR())
			{
				if (enable)
				{
					_vrGUi.HideGUIFromRuler();
				}
				else
				{
					_vrGUi.ShowGUIFromRuler();
				}
			}

			_currentData.RulerEditor.SetActive(enable);
			
			if (_currentData.Canvas != null)
			{
				_currentData.Canvas.enabled = enable;
			}

			VRLazer.BlockColorSet = enable;

			if (enable)
			{
				BottomToolbar_ui7.Instance.ConnectHandler(toolbarConnection);
			}
			else
			{
				BottomToolbar_ui7.Instance.DisconnectHandler(toolbarConnection);
				// Minimizing turns navigation back on, since Update may have turned it off during
				// a drag and stops running once minimized.
				EnableNavigation(true);
			}
			
			_minimized = !enable;
		}
	}

	private void InitHotkeys()
	{
		// The named queue holds the hotkeys, and the window registers with Input2, whose Consume
		// and Fill calls go straight to the queue.
		queue = new ConsumersQueueAll("Ruler");
		queue.Register(GetHotkeys());
		LSingleton<Input2>.Instance.RegisterMainLogic(this);
	}

	void IConsumer.Consume(IReusableData inputData) => queue.Consume(inputData);

	void IConsumer.Fill(Input2Log log) => queue.Fill(log);

	/// <summary>
	/// Escape triggers the close button and Input2's create-issue config triggers the add-marker
	/// area, both taken from the standard data even in VR.
	/// </summary>
	private IToggleConsumer GetHotkeys()
	{
		List<TriggerData> res = new()
		{
			UIHelperShared.Generate(_standardData.CloseButton, new HotKeyConfig(KeyCode.Escape)),
			UIHelperShared.Generate(_standardData.AddMarkerButton.GetAreaForHotKey(), Input2.createIssueConfig),
		};
		return new TriggersContainer("RulerWindow", res);
	}
	
	/// <summary>
	/// Hotkeys are active only while the screen is visible.
	/// </summary>
	bool IToggleConsumer.IsActive => IsVisible;
	

	private void KeyHandler(KeyboardButtonsDown key)
	{
		if (IsMinimized)
			return;

		// These toggles act only while the VR GUI is hidden.
		if (IsVR() && !VRGUI.IsGUIVisible())
		{
			if (key.buttons.Contains(KeyCode.O) || key.buttons.Contains(KeyCode.BackQuote))
			{
				_currentData.Canvas.enabled = !_currentData.Canvas.enabled;
			}
		}
	}
	
	private void GamePadHandler(GamepadButtonsHolded ev)
	{
		if (IsMinimized)
			return;

		if (IsVR() && !VRGUI.IsGUIVisible() && ev.buttons.Contains(GamepadButtons.ButtonRight))
		{
			_currentData.Canvas.enabled = !_currentData.Canvas.enabled;
		}
	}


	private void Update()
	{
		if (IsMinimized)
			return;

		if (IsVR() && Singleton<OpenXRControllerInput>.Instance.IsToggleUIButton_Down())
		{
			_currentData.Canvas.enabled = !_currentData.Canvas.enabled;
		}
		
		// Runs every frame while open, so navigation stays off exactly as long as a ruler drag
		// lasts.
		EnableNavigation(!IsDragging());
	}

	private void CreateNewIssueHandler()
	{
		// The toolbar is hidden to keep it out of the captured image; CreateIssueWithScreenshot
		// restores it on the null and VR paths and passes RestoreAfterScreenshot as the desktop
		// cancel handler.
		HideForScreenshot();
		
		Singleton<ScreenBaker>.Instance.CreateGUIScreenShot(true, CreateIssueWithScreenshot);
	}

	private void CreateIssueWithScreenshot(Texture2D screenshot)
	{
		// A null screenshot ends the flow here, after restoring the toolbar.
		if (screenshot == null)
		{
			Debug.LogError("not supported");
			RestoreAfterScreenshot();
			return;
		}

		// The screenshot goes through Scale2FitIfLargerForIssue and is wrapped once as a
		// LocalTexture used as both screenshot and markup background.
		var texture2Markup = new LocalTexture(screenshot.Scale2FitIfLargerForIssue());
		if (IsVR())
		{
			SceneOperationsQueue.Instance.EnqueueThreadingOperation
			(
				"Ruler > CreateVRIssue",
				(cancelToken) => CreateVRIssue(cancelToken, texture2Markup, MarkersHelperShared.RaycastAndGetVimCameraTransform())
			);
			// The toolbar returns right after enqueuing; the queued VR issue is created later
			// without waiting.
			RestoreAfterScreenshot();
		}
		else
		{
			// The screen's issue creation has no failure path: a cancel restores the toolbar.
			LSingleton<ui.screens.SceneScreenLogic>.Instance.CreateNewIssue(
				applyIssueView: false,
				overrideOpenModeOnDone: null,
				finishHandler: null,
				overrideCancelHandler: RestoreAfterScreenshot,
				externalTexture: new issue.TextureInfo(texture2Markup, issue.BackgroundType.MeasurementMarkup));
		}
	}
	
	
	private static async Task CreateVRIssue(System.Threading.CancellationToken cancelToken, ITextureObject texture2Markup, vim.Marker.CameraTransform camPos)
	{
		// When no visual operations and selection data come back, no issue is created and the task
		// just ends.
		var visNameContainer = await MarkersHelperShared.GetCurrentVisualOpsAndSelectionData(cancelToken, false, ralveto.Project.Props5.EntityID.Empty, false);

		if (visNameContainer.HasValue)
		{
			// Item1 supplies the visual operations and Item2 the selection names; the issue sits
			// at the camera position with the "VR Measurement" template.
			var createData = new Markers2.IssueCreateData()
			{
				templateDataNN = new IssueTemplateData("VR Measurement").CreateNN().Value,
				issueScreenshot = new SnapshotAndPreview(texture2Markup),
				applyIssueView = false,
				issuePos = camPos.Position.toUnity2(),
				textureBackground = new issue.TextureInfo(texture2Markup, issue.BackgroundType.MeasurementMarkup),
				sceneCameraTransform = camPos,
				visual_operations = visNameContainer.Value.Item1,
				selectionNames = visNameContainer.Value.Item2
			};
			await Singleton<Markers2>.Instance.UserFinishedMarkerCreation(cancelToken, createData);
		}
	}

	private void HideForScreenshot()
	{
		_currentData.Toolbar.SetActive(false);
	}
	
	private void RestoreAfterScreenshot()
	{
		_currentData.Toolbar.SetActive(true);
	}
	
	private bool IsVR()
	{
		return VRManagerShared.Active;
	}

	private static void EnableNavigation(bool isEnable)
	{
		Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable = isEnable;
	}
}

/// <summary>
/// One instance per mode holds the scene references RulerWindow switches between through
/// _currentData.
/// </summary>
[Serializable]
public sealed class RulerWindowData
{
	[SerializeField] public RulerText rulerText;
	[SerializeField] private GameObject _panelObject;
	[SerializeField] private Button _closeButton;
	[SerializeField] private RulerEditor _rulerEditor;
	[SerializeField] private UIRulerXYZ xyzDisplay;
	[SerializeField] private GameObject _toolbar;
	[SerializeField] private AddMarkerButton5 _addMarkerButton;
	[SerializeField] private Canvas _canvas;

	public Button CloseButton => _closeButton;

	public RulerEditor RulerEditor => _rulerEditor;

	public UIRulerXYZ XYZDisplay => xyzDisplay;
	public GameObject Toolbar => _toolbar;

	public AddMarkerButton5 AddMarkerButton => _addMarkerButton;

	public GameObject PanelObject => _panelObject;
	
	public Canvas Canvas => _canvas;
}
