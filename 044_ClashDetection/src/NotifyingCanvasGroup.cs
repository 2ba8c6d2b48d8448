/*
 * Wraps the CanvasGroup on the same object and raises OnWasChanged when its interactable flag
 * changes. Alpha, raycast blocking and parent-group settings pass straight through. Interactable
 * is kept in a field that Update copies from the CanvasGroup each frame, also in edit mode, so
 * changes made directly on the CanvasGroup still raise the event.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(CanvasGroup))]
[ExecuteInEditMode]
public sealed class NotifyingCanvasGroup : MonoBehaviour
{
	public event Action OnWasChanged;

	private bool _interactable;
	private CanvasGroup canvasGroup;

	public float alpha
	{
		get
		{
			return canvasGroup.alpha;
		}

		set
		{
			canvasGroup.alpha = value;
		}
	}

	public bool blocksRaycasts
	{
		get
		{
			return canvasGroup.blocksRaycasts;
		}

		set
		{
			canvasGroup.blocksRaycasts = value;
		}
	}

	public bool ignoreParentGroups
	{
		get
		{
			return canvasGroup.ignoreParentGroups;
		}

		set
		{
			canvasGroup.ignoreParentGroups = value;
		}
	}

	public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
	{
		return canvasGroup.IsRaycastLocationValid(sp, eventCamera);
	}

	public bool interactable
	{
		get
		{
			return _interactable;
		}
		set
		{
			if (_interactable == value)
				return;

			_interactable = value;
			Refresh();
			OnWasChanged?.Invoke();
		}
	}

	private void Awake()
	{
		canvasGroup  = GetComponent<CanvasGroup>();
		// Seeded here so the first Update fires no event for the starting value.
		_interactable = canvasGroup.interactable;
	}

	[ContextMenu("Update")]
	private void Update()
	{
		interactable = canvasGroup.interactable;
	}

	private void Refresh()
	{
		if (canvasGroup == null)
			return;

		canvasGroup.interactable = interactable;
	}
}
