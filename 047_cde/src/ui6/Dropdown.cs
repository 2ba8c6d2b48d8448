/*
 * Base for a dropdown that tracks an expanded flag and raises OnExpandedChanged on each real
 * change. LateUpdate folds it 0.1 seconds after UnityHelpersShared.CheckExternalClick reports a
 * click for its click rects. Those rects are built once from BuildClickRects, which subclasses
 * extend, and AddClickRect and RemoveClickRect adjust that list.
 */
using System.Collections;
using System.Collections.Generic;
using aux;
using UnityEngine;


namespace ui6
{
	public abstract class Dropdown: MonoBehaviour
	{
		[Header("Dropdown")]
		[SerializeField] RectTransform clickArea;
		
		public event System.Action OnExpandedChanged;

		protected Coroutine foldCoroutine;

		static readonly WaitForSeconds waitFor100MS = new WaitForSeconds(0.1f);

		bool expanded;
		bool expandedThisFrame;

		public virtual bool Expanded 
		{ 
			get => expanded;
			set
			{
				// Equal values are ignored, so the event fires only on a real change;
				// expandedThisFrame makes LateUpdate skip the fold check in the frame of an
				// expansion.
				if (expanded == value)
					return;

				expanded = value;
				expandedThisFrame = value;
				OnExpandedChanged?.Invoke();
			}
		}

		public virtual bool Interactable
		{
			set
			{
				// Only disabling matters here: it collapses an open dropdown, and enabling changes
				// nothing.
				if (!value && expanded)
					Expanded = false;
			}
		}

		List<RectTransform> clickRects;

		IReadOnlyList<RectTransform> ClickRects => clickRects ?? (clickRects = BuildClickRects());

		void LateUpdate()
		{
			// Skips the frame in which the dropdown was expanded, then clears the flag at the end
			// of every LateUpdate.
			if (!expandedThisFrame && expanded && UnityHelpersShared.CheckExternalClick(ClickRects))
				foldCoroutine = StartCoroutine(FoldWithDelay());

			expandedThisFrame = false;
		}

		protected virtual List<RectTransform> BuildClickRects() => new List<RectTransform>{clickArea};

		protected void AddClickRect(RectTransform rt)
		{
			// Building first keeps the default rects when AddClickRect runs before the list
			// exists.
			if (clickRects == null)
				clickRects = BuildClickRects();
			
			clickRects.Add(rt);
		}

		public void RemoveClickRect(RectTransform rt)
		{
			if(!clickRects.IsNullOrEmpty())
				clickRects.Remove(rt);
		}

		IEnumerator FoldWithDelay()
		{
			yield return waitFor100MS;
			
			Expanded = false;

			foldCoroutine = null;
		}
	}
}
