/*
 * Keeps a scrollable tree of sheet rows light by giving views only to rows whose top edge lies
 * within the viewport plus a margin, and releasing the views of all other rows. Tick drives it: it
 * reruns layout when SetDirty was called or the scroll position moved. RefreshVisibility then
 * walks the tree depth first, summing row heights to place rows and to size the content.
 * FocusOnElement uses the same order and heights to scroll a given row into view.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
	public class ChooseSheetsListBuilder
	{
		public bool IsActive
		{
			get => isActive;

			set
			{
				isActive = value;
			}
		}

		private ScrollRect scroll = null;
		private List<ChooseSheetsSheetPresenter> elementsList;
		private float RenderDistance = 150;
		private float lastCalcHeight = 0;
		private bool isActive = false;
		private float lastContentPosition = 0;
		private bool isDirty = false;


		public ChooseSheetsListBuilder(ChooseSheetsSheetPresenter root, ScrollRect scroll)
		{
			// Margin of five row heights above and below the viewport inside which rows keep their
			// views.
			RenderDistance = 5 * HelperV5.UIElementHeight;
			this.elementsList = root.Childs;
			this.scroll = scroll;
		}

		/// <summary>
		/// Scrolls as little as needed. A fully visible row keeps the offset, a row above moves to
		/// the top, and a row below moves to the bottom edge. Example: viewport 300, row 30, offset
		/// 0, row at 400: the end is 270, so the new offset is 400 - 300 + 30 = 130.
		/// </summary>
		public void FocusOnElement(ChooseSheetsSheetPresenter presenter)
		{
			float position = GetPositionOfElement(presenter);
			// A row that is filtered or inside a collapsed folder gives -1 and causes no
			// scrolling.
			if (position > -1)
			{
				float viewport = UIHelperShared.TopOffset(scroll);
				float viewportEnd = viewport + scroll.viewport.rect.height - presenter.height;
				float viewportNewOffset = -1;

				if (position >= viewport && position <= viewportEnd)
				{
					viewportNewOffset = viewport;
				}
				else if (position < viewport)
				{
					viewportNewOffset = position;
				}
				else if (position > viewportEnd)
				{
					viewportNewOffset = position - scroll.viewport.rect.height + presenter.height;
				}

				UIHelperShared.SetTopOffset(scroll, viewportNewOffset);
			}
		}

		public void SetDirty() => isDirty = true;

		private void RefreshVisibility()
		{
			scroll.verticalNormalizedPosition = lastContentPosition;

			float min = UIHelperShared.TopOffset(scroll) - RenderDistance;
			float max = UIHelperShared.TopOffset(scroll) + scroll.viewport.rect.height + RenderDistance;

			float y = 0;
			for (int i = 0; i < elementsList.Count; i++)
			{
				y = CheckRowState(y, elementsList[i], min, max);
			}

			// If the total height changed while near the bottom end (normalized position below
			// 0.05), another layout pass runs on the next Tick.
			if (lastCalcHeight != y)
			{
				lastCalcHeight = y;

				if (lastContentPosition < 0.05f)
				{
					SetDirty();
				}
			}

			scroll.content.sizeDelta = new Vector2(scroll.content.sizeDelta.x, y);
		}


		/// <summary>
		/// Returns y advanced by this row's height and, if the row is expanded, by the heights of
		/// its visible descendants. A filtered row releases its whole subtree and adds no height.
		/// Visibility is judged by the row's top edge alone.
		/// </summary>
		private float CheckRowState(float y, ChooseSheetsSheetPresenter presenter, float min, float max, bool canDrawChilds = true)
		{
			float startY = y;

			if (presenter.isFiltered)
			{
				presenter.RunActionRecursive(item => item.Release());
				return y;
			}

			y += presenter.height;

			bool isLocated = min <= startY && max >= startY;
			bool isPrevLocated = presenter.IsViewExist;

			if (isLocated)
			{
				if (!presenter.IsViewExist)
				{
					presenter.Create(scroll.content);
				}

				presenter.SetPosition(0, startY);
			}
			else
			{
				presenter.Release();
			}

			if (presenter.Childs != null && presenter.Childs.Count > 0 && canDrawChilds)
			{
				if (presenter.IsExpanded)
				{
					for (int i = 0; i < presenter.Childs.Count; i++)
					{
						y = CheckRowState(y, presenter.Childs[i], min, max);
					}
				}
				else if (presenter.IsExpanded == false && isPrevLocated)
				{
					for (int i = 0; i < presenter.Childs.Count; i++)
					{
						presenter.Childs[i].RunActionRecursive(item => item.Release());
					}
				}
			}
			

			return y;
		}

		/// <summary>
		/// Gives the row's offset from the content top, using the same order and skip rules as
		/// CheckRowState, or -1 if the row is not reached.
		/// </summary>
		private float GetPositionOfElement(ChooseSheetsSheetPresenter element)
		{
			float y = 0;
			foreach (var presenter in GetEnumerationOfAllVisible())
			{
				if (element == presenter)
				{
					return y;
				}
				y += presenter.height;
			}

			return -1;
		}

		private IEnumerable<ChooseSheetsSheetPresenter> GetEnumerationOfAllVisible()
		{
			foreach (var presenter in elementsList)
			{
				if (presenter.isFiltered)
					continue;

				foreach (var item in GetEnumerationOfSelfAndVisibleChilds(presenter))
				{
					yield return item;
				}
			}
		}

		private IEnumerable<ChooseSheetsSheetPresenter> GetEnumerationOfSelfAndVisibleChilds(ChooseSheetsSheetPresenter presenter)
		{
			yield return presenter;

			if (presenter.IsExpanded == false)
				yield break;

			if (presenter.Childs == null || presenter.Childs.Count == 0 )
				yield break;
			
			foreach (var child in presenter.Childs)
			{
				if (child.isFiltered)
					continue;
				
				foreach (var item in GetEnumerationOfSelfAndVisibleChilds(child))
				{
					yield return item;
				}	
			}
		}

		public void Tick()
		{
			if (IsActive == false)
				return;

			float y = scroll.verticalNormalizedPosition;

			// The 0.0001 threshold ignores tiny changes in the normalized position. Values outside
			// 0..1 are clamped before they are stored and laid out.
			if (isDirty || Mathf.Abs(lastContentPosition - y) >= 0.0001f)
			{
				if (y < 0 || y > 1) 
				{
					scroll.verticalNormalizedPosition = Mathf.Clamp01(y);
				}
				isDirty = false;
				lastContentPosition = scroll.verticalNormalizedPosition;
				RefreshVisibility();
			}
		}
	}
}
