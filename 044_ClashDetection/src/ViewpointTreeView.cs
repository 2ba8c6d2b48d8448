/*
 * MonoBehaviour panel for the viewpoints tree window. It implements IPanel3D_UI by handing sizes,
 * drag state and expand/close events to its Panel3D_UI_Simple, and it exposes a gesture blocker
 * for the presenter. Visibility goes through SetVisible's will/did appear/disappear sequence. Both
 * appearing and disappearing reset the tree controller and refresh, which toggles the canvas and
 * requests a controller refresh only while the window is shown.
 */
using System;
using aux;
using ui6.windows;
using UnityEngine;

public sealed class ViewpointTreeView : MonoBehaviour, IPanel3D_UI
{
	public static ViewpointTreeView Instance
	{
		get { return Singleton<ViewpointTreeView>.Instance; }
	}

	[NonSerialized, Header("Common")]
	private Canvas canvas;

	[SerializeField]
	public Panel3D_UI_Simple layoutElement;

	public GUIGesturesHandler5 gestureBlocker;
	
	[SerializeField]
	private TreeController controller;
	
	private void Start()
	{
		this.canvas = GetComponent<Canvas>();
	}

	/// <summary>
	/// Serialized as the base TreeController. The as-cast yields null when the assigned controller
	/// is not a ViewpointsTreeController.
	/// </summary>
	public ViewpointsTreeController Controller
	{
		get { return controller as ViewpointsTreeController; }
	}

	public void OnViewWillAppear() {}
  
	public void OnViewDidAppear()
	{ 	controller.ResetController();
		Refresh();
	}

	public void OnViewWillDisappear() {}

	public void OnViewDidDisappear()
	{ 	controller.ResetController();
		Refresh();
	}


	/// <summary>
	/// Skipped entirely while the component is inactive, so the canvas is left as it was. When
	/// hidden, the canvas is only disabled and no refresh request is sent.
	/// </summary>
	private void Refresh()
	{
		if (!isActiveAndEnabled)
		{
			return;
		}
		canvas.enabled = IsVisible;
		if (!IsVisible)
		{
			return;
		}

		RefreshElements();
	}

	private void RefreshElements()
	{
		controller.FireRefreshRequest();
	}
	public bool IsVisible { get; private set; }

	/// <summary>
	/// The early return keeps the hooks to one run per actual change. The Will hooks see the old
	/// state and the Did hooks the new one.
	/// </summary>
	public void SetVisible(bool value)
	{
		if (IsVisible == value) { return; }

		if (IsVisible)
		{ OnViewWillDisappear();
		}
		else
		{ OnViewWillAppear();
		}

		IsVisible = value;

		if (IsVisible)
		{ OnViewDidAppear();
		}
		else
		{ OnViewDidDisappear();
		}
	}

	public WindowId Id => WindowId.Viewpoints;

	public event Action OnExpand
	{
		add { layoutElement.OnExpand += value; }
		remove { layoutElement.OnExpand -= value; }
	}

	public event Action OnClose
	{
		add { layoutElement.OnClose += value; }
		remove { layoutElement.OnClose -= value; }
	}

	void IPanel3D_UI.HandleNodeSizeChanged(Vector2 nodeEstimateSize)
	{
		layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
	}

	void IPanel3D_UI.ShowAffectedByDrag(bool willBeCollapsedByDrag)
	{
		layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
	}

	public ui6.windows.tree.WindowsNode Node { get; set; }
	public RectTransform RectTransform => layoutElement.rt;

	public RectTransform DragableArea => layoutElement.dragableArea;

	public Vector2 MinimumSize => layoutElement.minimumSize;

	public Vector2 PreferredSize => layoutElement.preferredSize;
	public string DevTitle => "Viewpoints";
}
