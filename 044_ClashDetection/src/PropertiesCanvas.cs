/*
 * Wraps the scene's PropertiesCanvasViewer singleton and re-raises its issue, stamp and toggle
 * clicks, plus the properties facade's close and search-set requests, as its own events. Other
 * code can subscribe here without touching the view. The viewer calls SubscribePropViewerEvents
 * and UnsubscribePropViewerEvents as its canvas is shown or hidden. The subscribed flag stops a
 * second show from attaching duplicate facade handlers. Input data and logs pass straight through
 * to the viewer.
 */
using aux;
using input2;
using Properties;
using System;
using System.Collections.Generic;
using static ralveto.Project.Props5;

public class PropertiesCanvas : IConsumer
{
	private PropertiesCanvasViewer viewer;

	/// <summary>
	/// Set while the facade handlers are attached, so showing the canvas again does not add them a
	/// second time.
	/// </summary>
	private bool subscribed;

	/// <summary>
	/// True only when the window is marked shown and the viewer's canvas is enabled.
	/// </summary>
	public bool IsPropShowed => viewer.IsPropertiesShowed && viewer.IsActive;

	public event Action OnCreateIssue;

	public event Action OnCreateStamp;

	public event Action<List<AttribValue>> OnCreateSearchSetRequested;

	public event Action<List<AttribValue>> OnAddToCurrentSearchSetRequested;

	public event Action<List<AttribValue>> OnFindSamePropRequested;

	public PropertiesCanvas()
	{
		// Viewer handlers are attached once here and are not removed anywhere in this class.
		viewer = Singleton<PropertiesCanvasViewer>.Instance;
		viewer.OnToggleClicked += Viewer_OnToggleClicked;
		viewer.OnCreateIssue += Viewer_OnCreateIssue;
		viewer.OnCreateStamp += Viewer_OnCreateStamp;
	}

	public void SubscribePropViewerEvents(PropertiesFacade facade)
	{
		if (!subscribed)
		{
			subscribed = true;
			facade.OnClose += PropViewer_OnCloseBtnClicked;
			facade.CreateNewSearchSetRequested += PropViewer_CreateNewSearchSetRequested;
			facade.AddToCurrentSearchSetRequested += PropViewer_AddToCurrentSearchSetRequested;
			facade.FindSamePropRequested += PropViewer_FindSamePropRequested;
		}
	}

	public void UnsubscribePropViewerEvents(PropertiesFacade facade)
	{
		// Runs unconditionally: removing a handler that was never added has no effect on a C#
		// event, so calling this while unsubscribed changes nothing.
		subscribed = false;
		facade.OnClose -= PropViewer_OnCloseBtnClicked;
		facade.CreateNewSearchSetRequested -= PropViewer_CreateNewSearchSetRequested;
		facade.AddToCurrentSearchSetRequested -= PropViewer_AddToCurrentSearchSetRequested;
		facade.FindSamePropRequested -= PropViewer_FindSamePropRequested;
	}

	private void PropViewer_CreateNewSearchSetRequested(List<AttribValue> obj)
	{
		this.OnCreateSearchSetRequested?.Invoke(obj);
	}

	private void PropViewer_AddToCurrentSearchSetRequested(List<AttribValue> obj)
	{
		this.OnAddToCurrentSearchSetRequested?.Invoke(obj);
	}

	private void PropViewer_FindSamePropRequested(List<AttribValue> obj)
	{
		this.OnFindSamePropRequested?.Invoke(obj);
	}

	private void Viewer_OnCreateStamp()
	{
		this.OnCreateStamp?.Invoke();
	}

	private void Viewer_OnCreateIssue()
	{
		this.OnCreateIssue?.Invoke();
	}

	private void PropViewer_OnCloseBtnClicked()
	{
		TogglePropertiesWindow(value: false);
	}

	private void Viewer_OnToggleClicked()
	{
		// Flips the current visibility: a showing window is hidden by the toggle, and a hidden one
		// is shown.
		TogglePropertiesWindow(!viewer.IsPropertiesShowed);
	}

	public void TogglePropertiesWindow(bool value)
	{
		viewer.SetPropertiesWindowIsVisible(value);
	}

	public void Consume(IReusableData inputData)
	{
		viewer.Consume(inputData);
	}

	public void Fill(Input2Log log)
	{
		viewer.Fill(log);
	}
}
