/*
 * MonoBehaviour panel for the rooms window. It implements IPanel3D_UI by handing layout, size and
 * drag queries to its Panel3D_UI_Simple layout element, and routes clicks and events to a
 * serialized RoomsController. SetVisible drives a will/did appear/disappear sequence. Appearing
 * syncs the scene rooms' visibility to the controller model, disappearing hides them, and both
 * reset the controller and repaint. Repaint toggles the Canvas found in Start and asks the
 * controller to refresh only while the window is visible.
 */
using aux;
using ui6.windows;
using ui6.windows.tree;
using UnityEngine;
using System;
using static ralveto.Project.Props5;

public sealed class RoomsWindowView : MonoBehaviour, IPanel3D_UI
{
	public static RoomsWindowView Instance
	{
		get { return Singleton<RoomsWindowView>.Instance; }
	}

	/// <summary>
	/// Taken from the same GameObject in Start rather than serialized.
	/// </summary>
	[NonSerialized, Header("Common")]
	private Canvas canvas;

	[SerializeField]
	public Panel3D_UI_Simple layoutElement;

	[SerializeField]
	private RoomsController controller;

	#region events

	public event System.Action<EntityID> OnShowProperties
	{
		add { this.controller.OnShowProperties += value; }
		remove { this.controller.OnShowProperties -= value; }
	}

	public event System.Action<EntityID> OnSelectAndExpandObjectTree
	{
		add { this.controller.OnSelectAndExpandObjectTree += value; }
		remove { this.controller.OnSelectAndExpandObjectTree -= value; }
	}

	#endregion

	public void HandleClick(EntityID entityId)
	{
		this.controller.HandleClick(entityId);
	}

	private void Awake()
	{

	}

	private void Start()
	{
		this.canvas = GetComponent<Canvas>();
	}

	public RoomsController Controller
	{
		get { return controller; }
	}

	public void OnViewWillAppear()
	{
		// Scene rooms take the model's AreRoomsVisible flag on opening. OnViewDidDisappear forces
		// them hidden without touching the model, so the flag is reapplied on the next opening.
		RoomsInScene5.Instance.IsVisible = controller.Model.AreRoomsVisible;
	}

	public void OnViewDidAppear()
	{
		controller.ResetController();
		Repaint();
	}

	public void OnViewWillDisappear()
	{
	}

	public void OnViewDidDisappear()
	{
		RoomsInScene5.Instance.IsVisible = false;
		controller.ResetController();
		Repaint();
	}


	/// <summary>
	/// Does nothing while the component is inactive. Otherwise the canvas follows IsVisible, and
	/// elements refresh only when shown; for example, after SetVisible(false) the canvas is
	/// disabled and no refresh request fires.
	/// </summary>
	private void Repaint()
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

		RepaintElements();
	}

	private void RepaintElements()
	{
		controller.FireRefreshRequest();
	}
	public bool IsVisible { get; private set; }

	/// <summary>
	/// Repeated calls with the current value return early, so each hook runs once per real change.
	/// The Will hook sees the old IsVisible and the Did hook sees the new one.
	/// </summary>
	public void SetVisible(bool value)
	{
		if (IsVisible == value)
		{
			return;
		}

		if (IsVisible)
		{
			OnViewWillDisappear();
		}
		else
		{
			OnViewWillAppear();
		}

		IsVisible = value;

		if (IsVisible)
		{
			OnViewDidAppear();
		}
		else
		{
			OnViewDidDisappear();
		}
	}

    public event System.Action OnExpand
    {
        add { layoutElement.OnExpand += value; }
        remove { layoutElement.OnExpand -= value; }
    }

    public event System.Action OnClose
    {
        add { layoutElement.OnClose += value; }
        remove { layoutElement.OnClose -= value; }
    }

	/// <summary>
	/// Explicit interface members pass layout notifications straight to the layout element.
	/// </summary>
	void IPanel3D_UI.HandleNodeSizeChanged(Vector2 nodeEstimateSize)
	{
		layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
	}

	void IPanel3D_UI.ShowAffectedByDrag(bool willBeCollapsedByDrag)
	{
		layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
	}

	public WindowsNode Node { get; set; }

	public RectTransform RectTransform => layoutElement.rt;

	public RectTransform DragableArea => layoutElement.dragableArea;

	public Vector2 MinimumSize => layoutElement.minimumSize;

	public Vector2 PreferredSize => layoutElement.preferredSize;

	public string DevTitle => "RoomsWindow";

	public WindowId Id => WindowId.Rooms;
}
