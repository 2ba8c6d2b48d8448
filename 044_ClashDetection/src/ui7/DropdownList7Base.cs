/*
 * Provides the expand and collapse state shared by dropdown lists. SetExpanded switches the list
 * builder and the canvas together and raises ExpandedChanged only on a real change. It is called
 * from outside, when the interactable component turns off, and from LateUpdate. LateUpdate closes
 * the list when a left or right click lands outside the main click area and outside every area
 * added with AddClickArea. A per-frame flag stops the same frame's click check from undoing the
 * call that opened the list. SetSize limits the view area to the screen safe area.
 */
using System;
using System.Collections.Generic;
using aux;
using ui6;
using UnityEngine;

using UVector2 = UnityEngine.Vector2;

namespace ui7
{
	[RequireComponent(typeof(InteractableBehaviour))]
	public abstract class DropdownList7Base : MonoBehaviour
	{
		[SerializeField] private RectTransform clickArea;
		[SerializeField] private RectTransform viewAreaRectTransform;
		[SerializeField] private Canvas canvas;
		[SerializeField] private InteractableBehaviour interactibleBehaviour;
		[SerializeField] protected CustomHeightListBuilder5 listBuilder;

		private readonly List<RectTransform> externalClickAreas = new List<RectTransform>();

		public event Action<bool> ExpandedChanged;

		public bool IsExpanded {get; private set;}
		public RectTransform ViewAreaRectTransform => viewAreaRectTransform;

		public int CalculateListHeight (int contentHeight)
		{
			// Adds the list builder's top and bottom padding; for example, content 100 with
			// padding 4 and 6 gives 110.
			return contentHeight + VerticalPadding;
		}

		private int VerticalPadding => listBuilder.PaddingTop + listBuilder.PaddingBottom;

		protected virtual void Awake ()
		{
			if (interactibleBehaviour != null)
				interactibleBehaviour.InteractableChanged += OnInteractableChange;
		}

		private bool IsCursorInsideDropdown ()
		{
			if (UnityHelpersShared.RectangleContainsScreenPoint(clickArea, (UVector2)Input.mousePosition))
				return true;

			// The extra areas count as inside, so a click on any of them does not close the list.
			foreach (var clickArea in externalClickAreas)
				if (UnityHelpersShared.RectangleContainsScreenPoint(clickArea, (UVector2)Input.mousePosition))
					return true;

			return false;
		}

		/// <summary>
		/// Becoming non-interactable collapses the list, hiding the canvas and raising
		/// ExpandedChanged.
		/// </summary>
		protected void OnInteractableChange (bool isInteractable)
		{
			if (!isInteractable)
				SetExpanded(false);
		}

		// Prevents toggling the list within a single frame.
		private bool expandedThisFrame;

		protected virtual void LateUpdate ()
		{
			if (!expandedThisFrame && IsExpanded && CheckExternalClick())
				SetExpanded(false);

			// Cleared at the end of every LateUpdate, so the guard lasts only for the frame in
			// which SetExpanded ran.
			expandedThisFrame = false;
		}
		
		private bool CheckExternalClick ()
		{
			// Read as (no left press and no right press) or a middle press. The check returns
			// false when no left or right press happened this frame, and also whenever the middle
			// button went down, even together with another button.
			if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1) ||
			    Input.GetMouseButtonDown(2))
				return false;
			
			return !IsCursorInsideDropdown();
		}

		public void SetExpanded (bool isExpanded)
		{
			// Calls with the current value do nothing, so listeners never get a repeated
			// ExpandedChanged.
			if (IsExpanded == isExpanded)
				return;

			IsExpanded = isExpanded;
			expandedThisFrame = true;
			listBuilder.IsActive = isExpanded;
			canvas.enabled = isExpanded;
			ExpandedChanged?.Invoke(isExpanded);
		}

		public void SetSize (float width, float height)
		{
			var screenSafeArea = DropdownHelper.GetScreenSafeArea();
			// Negative sizes become zero, and sizes larger than the safe area are cut down to it.
			width = Mathf.Clamp(width, 0, screenSafeArea.width);
			height = Mathf.Clamp(height, 0, screenSafeArea.height);

			viewAreaRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
			viewAreaRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
		}

		public void AddClickArea (RectTransform clickArea)
		{
			// Duplicates are ignored, so adding the same area twice has no extra effect.
			if (!externalClickAreas.Contains(clickArea))
				externalClickAreas.Add(clickArea);
		}
	}
}
