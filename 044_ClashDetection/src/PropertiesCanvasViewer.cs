/*
 * Unity view for the properties canvas. Awake wires the toolbar and marker buttons to this class's
 * events and forwards the PropertiesCanvas singleton's search-set requests outward. SetIsVisible
 * enables the canvas and attaches or detaches the PropertiesCanvas facade handlers.
 * SetPropertiesWindowIsVisible shows the facade's window, syncs the toggle button and, when
 * showing, applies this viewer's connection. The facade is looked up lazily for the scene screen
 * mode and cached, and input data and logs go to it.
 */
using aux;
using input2;
using Properties;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ui6;
using static ralveto.Project.Props5;

public class PropertiesCanvasViewer : MonoBehaviour, IConsumer
{
	public const int TopToolbarHeight = 48;

	[SerializeField]
	private Canvas canvas;

	[SerializeField]
	private ToggleButton6 toggleController;

	[SerializeField]
	private GameObject toolBar;

	[Header("Toolbar")]
	[SerializeField]
	private Button backBtn;

	[SerializeField]
	private Button toggleBtn;

	[SerializeField]
	private AddMarkerButton5 createIssueBtn;

	[SerializeField]
	private AddMarkerButton5 createStampBtn;

	/// <summary>
	/// Holds the last value passed to SetPropertiesWindowIsVisible; PropertiesCanvas reads it to
	/// choose the next toggle state.
	/// </summary>
	public bool IsPropertiesShowed;

	private IPropertiesFacadeConnection _thisPropertiesFacadeConnection;

	private PropertiesCanvas propertiesCanvas;

	private PropertiesFacade _propFacade;

	public bool IsActive => canvas.enabled;

	/// <summary>
	/// Resolved on first access rather than in Awake, then cached, so every later access returns
	/// the same facade.
	/// </summary>
	private PropertiesFacade propFacade
	{
		get
		{
			if (_propFacade == null)
			{
				_propFacade = PropertiesController.GetFacade(PropertiesFacadeLocationEnum.SceneScreenMode);
			}
			return _propFacade;
		}
	}

	public event Action OnRequestClose;

	public event Action OnToggleClicked;

	public event Action<List<AttribValue>> CreateNewSearchSetRequested;

	public event Action<List<AttribValue>> AddToCurrentSearchSetRequested;

	public event Action<List<AttribValue>> FindSamePropRequested;

	public event Action OnCreateIssue;

	public event Action OnCreateStamp;

	public event Action OnRefreshCameraRequested;

	private void Awake()
	{
		// A single connection instance is created per viewer and reapplied each time the window is
		// shown.
		_thisPropertiesFacadeConnection = new PropertiesViewer.IssueTrackerPropertiesFacadeConnection();
		toggleBtn.onClick.AddListener(OnToggleBtnClicked_Handler);
		backBtn.onClick.AddListener(OnBackBtnClicked_Handler);
		createIssueBtn.onCreateMarker += delegate
		{
			this.OnCreateIssue?.Invoke();
		};
		createStampBtn.onCreateMarker += delegate
		{
			this.OnCreateStamp?.Invoke();
		};
		// PropertiesCanvas relays the facade's search-set requests, and these handlers re-raise
		// them as this viewer's own events.
		propertiesCanvas = LSingleton<PropertiesCanvas>.Instance;
		propertiesCanvas.OnCreateSearchSetRequested += delegate(List<AttribValue> set)
		{
			this.CreateNewSearchSetRequested?.Invoke(set);
		};
		propertiesCanvas.OnAddToCurrentSearchSetRequested += delegate(List<AttribValue> set)
		{
			this.AddToCurrentSearchSetRequested?.Invoke(set);
		};
		propertiesCanvas.OnFindSamePropRequested += delegate(List<AttribValue> set)
		{
			this.FindSamePropRequested?.Invoke(set);
		};
	}

	private void OnBackBtnClicked_Handler()
	{
		this.OnRequestClose?.Invoke();
	}

	private void OnToggleBtnClicked_Handler()
	{
		this.OnToggleClicked?.Invoke();
	}

	/// <summary>
	/// Hiding detaches the facade handlers, so close and search-set requests stop reaching
	/// PropertiesCanvas while the canvas is off.
	/// </summary>
	public void SetIsVisible(bool value)
	{
		canvas.enabled = value;
		if (value)
		{
			propertiesCanvas.SubscribePropViewerEvents(propFacade);
		}
		else
		{
			propertiesCanvas.UnsubscribePropViewerEvents(propFacade);
		}
	}

	public void SetPropertiesWindowIsVisible(bool value)
	{
		IsPropertiesShowed = value;
		propFacade.SetIsVisible(value);
		toggleController.SetState(value);
		// The connection is applied only when showing; hiding does not reapply or clear it.
		if (value)
		{
			propFacade.ApplyConnection(_thisPropertiesFacadeConnection);
		}
		// Raised on both show and hide.
		this.OnRefreshCameraRequested?.Invoke();
	}

	public IPropertiesFacadeConnection GetConnection()
	{
		return _thisPropertiesFacadeConnection;
	}

	public void Consume(IReusableData inputData)
	{
		propFacade.Consume(inputData);
	}

	public void Fill(Input2Log log)
	{
		propFacade.Fill(log);
	}
}
