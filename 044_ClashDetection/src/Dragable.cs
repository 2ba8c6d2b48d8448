/*
 * Lets a UI element be dragged by showing a pooled alias view instead of moving the element
 * itself. Each drag callback is filtered by button, and the potential-drag step also by whether
 * the pointer hovers the drag area, then re-raised as an event. IsExternalControll mutes the
 * interface callbacks so another component can call the Impl methods itself. Setting
 * IsBeingDragged to true spawns or repaints the alias through Refresh, and false releases it.
 * Aliases live in a static cache keyed by GameObject name that all instances share.
 */
using Evvirel;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using static aux.UnityHelpersShared;
using aux;

public class Dragable : UIBehaviour,
	IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
	/// <summary>
	/// Shared by every Dragable, so two objects with the same name share one alias.
	/// </summary>
	protected static Dictionary<string, DragableView> model2viewCache = new Dictionary<string, DragableView>();

	[SerializeField]
	private RectTransform dragableArea;

	[SerializeField]
	private DragableView aliasPrefab;
		

	[NonSerialized]
	public Transform holder;

	[SerializeField]
	private PointerEventData.InputButton mouseButtonId = PointerEventData.InputButton.Left;

	public event Action<bool> OnIsBeingDraggedWasChanged;
	public event Action<PointerEventData> OnInitializePotentialDragWasOccurred;
	public event Action<PointerEventData> OnBeginDragWasOccurred;
	public event Action<PointerEventData> OnDragWasOccurred;
	public event Action<PointerEventData> OnEndDragWasOccurred;

	private Vector2 _aliasPosition;
	private Vector2 _aliasSize;
	/// <summary>
	/// Visible only while IsBeingDragged is true.
	/// </summary>
	public bool IsAliasVisible => IsBeingDragged;

	private bool _isBeingDragged = false;

	[ContextMenu("Refresh")]
	public void Refresh()
	{
		if (!IsAliasVisible)
		{
			Release();
			return;
		}

		Repaint();
	}

	protected virtual void Repaint()
	{
		string name = base.name;
		// Reuses the cached alias for this name or spawns one, and places it under holder.
		RectTransform aliasRect = Spawn(name, holder).transform as RectTransform;
		aliasRect.anchoredPosition = _aliasPosition;
		aliasRect.sizeDelta = _aliasSize;
	}

	public virtual bool IsBeingDragged
	{
		get
		{
			return _isBeingDragged;
		}
		set
		{
			if (_isBeingDragged == value)
				return;

			// Refresh runs before listeners hear of the change, so they see the alias already
			// spawned or released.
			_isBeingDragged = value;
			Refresh();
			OnIsBeingDraggedWasChanged?.Invoke(_isBeingDragged);
		}
	}

	public bool IsExternalControll
	{
		get;
		set;
	}

	protected void FireOnInitializePotentialDragWasOccurred(PointerEventData data)
	{
		OnInitializePotentialDragWasOccurred?.Invoke(data);
	}

	protected void FireOnBeginDragWasOccurred(PointerEventData data)
	{
		OnBeginDragWasOccurred?.Invoke(data);
	}

	protected void FireOnDragWasOccurred(PointerEventData data)
	{
		OnDragWasOccurred?.Invoke(data);
	}

	protected void FireOnEndDragWasOccurred(PointerEventData data)
	{
		OnEndDragWasOccurred?.Invoke(data);
	}


	////////////////////////////
	// MonoBehaviour messages //
	////////////////////////////
	#region [MonoBehaviour messages]

	protected override void Awake()
	{
		if (dragableArea == null)
		{
			dragableArea = transform as RectTransform;
		}
	}

	protected override void Start()
	{
		if (holder == null)
		{
			holder = transform.parent;
		}

		aliasPrefab.CreatePool();

		// Set on the field so no Refresh or change event fires at startup.
		this._isBeingDragged = false;
	}

	protected virtual void Update()
	{
		if (!IsBeingDragged)
			return;

		// Hiding the cursor or pressing Escape cancels the drag and releases the alias.
		if (!Cursor.visible)
			IsBeingDragged = false;

		if (Input.GetKeyDown(KeyCode.Escape))
		{
			IsBeingDragged = false;
		}
	}
	#endregion

	#region [IDragHandler Implementations]
	public virtual void OnInitializePotentialDrag(PointerEventData data)
	{
		if (IsExternalControll)
			return;

		OnInitializePotentialDragImpl(data);
	}
	public void OnInitializePotentialDragImpl(PointerEventData data)
	{
		if (!data.hovered.Contains(dragableArea.gameObject))
		{
			return;
		}

		if (data.button != mouseButtonId)
		{
			return;
		}

		FireOnInitializePotentialDragWasOccurred(data);
	}
	#endregion

	#region [IDragHandler Implementations]
	public virtual void OnBeginDrag(PointerEventData data)
	{
		if (IsExternalControll)
			return;

		OnBeginDragImpl(data);
	}
	public void OnBeginDragImpl(PointerEventData data)
	{
		if (data.button != mouseButtonId)
		{
			return;
		}

		FireOnBeginDragWasOccurred(data);
	}

	public virtual void OnDrag(PointerEventData data)
	{
		if (IsExternalControll)
			return;

		OnDragImpl(data);
	}
	public void OnDragImpl(PointerEventData data)
	{
		if (!IsBeingDragged)
		{
			// Clearing pointerDrag makes the event system stop sending further drag events for
			// this press to this object.
			data.pointerDrag = null;
			return;
		}

		// The offset is measured from where the press started, not from the previous frame. For
		// example, a press at (100,200) with the pointer now at (130,180) gives (30,-20) in screen
		// pixels.
		Vector2 delta = data.position - data.pressPosition;
		OnDragImpl(delta);
		FireOnDragWasOccurred(data);
		data.Use();
	}
	public void OnDragImpl(Vector2 delta)
	{
		if (!IsBeingDragged)
			return;

		delta = UnityHelpersShared.AdoptScreenToUI(delta);

		RectTransform transform = base.transform as RectTransform;

		Vector2 parentPosition = transform.anchoredPosition;

		// The alias sits at the element's own anchored position plus the converted offset and
		// takes the element's size, so it shows the element displaced.
		_aliasPosition = parentPosition + delta;
		_aliasSize = transform.sizeDelta;

		Refresh();
	}

	public virtual void OnEndDrag(PointerEventData data)
	{
		if (IsExternalControll)
			return;

		OnEndDragImpl(data);
	}
	public void OnEndDragImpl(PointerEventData data)
	{
		if (!IsBeingDragged)
		{
			data.pointerDrag = null;
			return;
		}

		FireOnEndDragWasOccurred(data);
	}

	#endregion


	protected virtual void Release()
	{
		string id = base.name;

		DragableView view = GetView(id);
		if (view == null)
			return;

		view.Release();

		model2viewCache.Remove(id);
	}

	public static bool ReleaseAll()
	{
		// True when at least one alias was cached before clearing.
		bool anyReleased = model2viewCache.Count > 0;
		foreach (KeyValuePair<string, DragableView> pair in model2viewCache)
		{
			pair.Value.Release();
		}
		model2viewCache.Clear();

		return anyReleased;
	}

	protected static DragableView GetView(string id)
	{
		if (string.IsNullOrEmpty(id))
			return null;

		DragableView view;
		if (model2viewCache.TryGetValue(id, out view))
		{
			return view;
		}

		return null; ;
	}

	private DragableView Spawn(string id, Transform container)
	{
		DragableView view = GetView(id);
		// The reparenting delegate is handed to ActionDisposer around both return paths, cached or
		// newly spawned.
		using (new ActionDisposer(delegate
		  {
			  view.transform.SetParent(container, false);

		  }))
		{
			if (view != null)
			{
				return view;
			}

			view = aliasPrefab.Spawn();
			// The cache key is the bare name; only the view's name gets the .alias suffix.
			view.name = string.Format("{0}.alias", id);
			model2viewCache.Add(id, view);
			return view;
		}
	}
}
