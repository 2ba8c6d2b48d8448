using aux;
using iGUI;
using System.Collections.Generic;
using UnityEngine;
using ui.common;

/// <summary>
/// Of all areas clicked in one frame, only the topmost handles the event.
/// </summary>
[RequireComponent(typeof(iGUIRoot))]
public sealed class LayoutManager : MonoBehaviour
{
	public static LayoutManager Instance => Singleton<LayoutManager>.Instance;
	private sealed class ClickAreaComparer : IComparer<Area>
	{
		public int Compare(Area x, Area y)
		{
			// Arguments are swapped so the list sorts descending: highest layer, then highest
			// order, then greatest name comes first.
			return CompareImpl(y, x);
		}

		private int CompareImpl(Area x, Area y)
		{
			if (x == null && y == null)
				return 0;

			if (x == null)
				return -1;

			if (y == null)
				return 1;

			int result = x.Layer().CompareTo(y.Layer());
			if (result != 0)
				return result;

			result = x.order.CompareTo(y.order);
			if (result != 0)
				return result;

			return x.FullName.CompareTo(y.FullName);
		}
	}

	string message = null;
	SortedList<Area, EventWrapper> elements = new SortedList<Area, EventWrapper>(new ClickAreaComparer());

	int currentFrame = -1;

	public void QueueEvent(Area element, EventWrapper e)
	{
		// An area queued twice in a frame keeps its first event.
		if (elements.ContainsKey(element))
			return;

		elements.Add(element, e);
	}

	void Start()
	{
		GetComponent<iGUIRoot>().afterDrawCallback += OnAfterDraw;
	}

	void OnAfterDraw(iGUIElement caller)
	{
		PrintEventLog();

		ProcessEvents();
	}

	void ProcessEvents()
	{
		if (elements.Count == 0)
			return;
		var element = elements.Keys[0];
		var eventWrapper = elements[element];
		// Only the first element gets the event; all others queued this frame are dropped.
		element.ProcessEvent(eventWrapper);

		elements.Clear();
	}

	string GetClickedElements()
	{
		if (elements?.Count == 0)
			return string.Empty;

		string result = "processed frame: " + Time.frameCount.ToString() + " / clicked elements: " + 
			elements.Count.ToString() + ", " + Event.current.type.ToString();
		for (int i = 0; i < elements.Count; ++i)
		{
			var element = elements.Keys[i];
			result += "\n    - " + element + ", layer: " + (element.Layer()).ToString() + 
				", order: " + element.order.ToString() + ", name: " + element.FullName;

		}
		return result;
	}

	public string Message
	{
		get { return message; }
		set
		{
			if (string.IsNullOrEmpty(value))
				return;

			// Messages from one frame gather under a frame-number header; the previous frame's
			// text is logged when a new frame starts.
			if (currentFrame != Time.frameCount)
			{
				if (!string.IsNullOrEmpty(message))
				{
					Debug.Log(message);
				}
				currentFrame = Time.frameCount;
				message = currentFrame.ToString() + ":";
			}
			message += "\n  " + value;
		}
	}

	void PrintEventLog()
	{
		// Holds the log back while the current frame can still add to it.
		if (string.IsNullOrEmpty(Message) || currentFrame == Time.frameCount)
			return;

		Debug.Log(Message);
		message = string.Empty;
	}
}
