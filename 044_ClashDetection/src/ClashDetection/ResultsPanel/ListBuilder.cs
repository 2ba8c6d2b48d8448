/*
 * Virtualizes a two-level list of ClashBase rows, so only rows within the viewport plus
 * RenderDistance above and below get a view and the rest are released. Update polls the scroll
 * position and viewport height at most once per refreshInterval. It calls RefreshElements when
 * something changed or SetIsDirty was called. RefreshElements walks the linked list accumulating
 * y, collects rows to release or place, resizes both scroll contents, then applies the changes.
 * LinkList must be called before the builder is active.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
	/// <summary>
	/// Построитель списка
	/// </summary>
	public class ListBuilder : MonoBehaviour
	{
		/// <summary>
		/// Extra height added after each top-level group, whose last row shows a bold line.
		/// </summary>
		public const int BoldLineAddHeight = 3;

		[SerializeField]
		private int RenderDistance = 150;

		[SerializeField]
		private RectTransform separatorPrefab = null;

		public MyScroll MainScroll;
		public MyScroll Scroll;
		public Transform AddRowParent;

		private float nextRefreshIn;
		private float refreshInterval = 0.01f;

		private float lastScrollPos;
		private float lastViewportHeight;
		private bool isDirty = false;

		/// <summary>
		/// Filled during a pass and applied afterwards; the set holds each element once.
		/// </summary>
		HashSet<ClashBase> clashesToRelease = new HashSet<ClashBase>();
		List<UpdateElementData> clashesToUpdate = new List<UpdateElementData>();

		List<ClashBase> elements;

		ClashBase lastCheckedPresenter = null;
		bool isActive;
		public bool IsActive { get => isActive; set => isActive = value; }

		private struct UpdateElementData
		{
			public ClashBase Element;
			public float Y;
		}

		public void SetIsDirty() => isDirty = true;
		
		
		public void LinkList(List<ClashBase> list)
		{
			elements = list;
		}
		
		/// <summary>
		/// Компонент активен, если список лежит на открытой панели
		/// </summary>
		private void Update()
		{
			if (!IsActive) return;
			nextRefreshIn -= UnityEngine.Time.deltaTime;
			if (isDirty || nextRefreshIn <= 0)
			{
				float height = MainScroll.viewport.rect.height;
				if (System.Math.Abs(height - lastViewportHeight) > 1)
				{isDirty = true; lastViewportHeight = height;}
				
				float scrollPos = MainScroll.verticalNormalizedPosition;
				// The scroll position is compared, and lastScrollPos stored, only when nothing
				// else has already made the pass dirty.
				if (!isDirty && System.Math.Abs(lastScrollPos - scrollPos) >= 1e-06f)
				{isDirty = true; lastScrollPos = scrollPos;}
				
				if (isDirty)
				{
					isDirty = false;
					RefreshElements();
				}
				
				nextRefreshIn = UnityEngine.Time.deltaTime + refreshInterval;
			}
		}

		IEnumerable<ClashBase> GetEnumerationOfAllVisible()
		{
			for (int i = 0; i < elements.Count; i++)
			{
				ClashBase presenter = elements[i];
				if (presenter.IsFiltered)
					continue;

				yield return presenter;
				
				List<ClashBase> children = presenter.Children;
				if(presenter.IsExpanded&&children!=null)
					foreach (ClashBase child in children)
					{
						if(child.IsFiltered)
							continue;
						yield return child;
					}
			}
		}

		void RefreshElements()
		{
			// Inside CheckElement these two arrive as minY, the top edge of the render window, and
			// maxY, its bottom edge. For example, offset 400 and viewport 600 give 250 and 1150.
			float scrollpos = MainScroll.TopOffset();
			float maxY = scrollpos - RenderDistance;
			float minY = scrollpos + MainScroll.viewport.rect.height + RenderDistance;

			//определяем какие элементы должны быть отображены на экране
			float areaHeight = 0;
			float y = 0;
			for (int i = 0; i < elements.Count; i++)
			{
				ClashBase presenter = elements[i];
				if (presenter.IsFiltered)
				{
					Release(presenter);
					if (presenter.Children != null)
					{
						foreach (ClashBase child in presenter.Children)
							Release(child);	
					}
					continue;
				}
				y = CheckElement(presenter, y, maxY, minY);

				// CheckElement always sets lastCheckedPresenter. So after each top-level element,
				// the last row checked in its group gets the bold line and y grows by
				// BoldLineAddHeight. That row is the last visible child if the element is
				// expanded, or the element itself otherwise. A collapsed element 20 high at y 0
				// leaves y at 23.
				if (lastCheckedPresenter != null)
				{
					lastCheckedPresenter.SetIsBoldBorderLineEnabled(true);
					y += BoldLineAddHeight;
				}
			}

			areaHeight = y;
			// If the content height changed, the next Update runs another pass.
			isDirty = SetAreaHeight(areaHeight);

			// Releases are applied before views are created and positioned for rows in range.
			foreach (var clashBase in clashesToRelease)
				clashBase.Release(false);

			foreach (var element in clashesToUpdate)
			{
				if (!element.Element.IsViewExist)
					element.Element.Create(MainScroll.content, AddRowParent);
				element.Element.SetPosition(0, element.Y); 
			}
				
			clashesToRelease.Clear();
			clashesToUpdate.Clear();
		}

		/// <summary>
		/// Returns the y below the element and its non-filtered expanded descendants. A row is
		/// released when it ends before minY or starts after maxY.
		/// </summary>
		float CheckElement(ClashBase element, float y, float minY, float maxY)
		{
			element.SetIsBoldBorderLineEnabled(false);
			lastCheckedPresenter = element;
			float elementStartPos = y;
			float elementPosition = y + element.Height;
			if (elementPosition < minY || elementStartPos > maxY)
			{
				Release(element);
			}
			else
				UpdateElement(element, y);

			y = elementPosition;
			List<ClashBase> children = element.Children;
			//на данном уровене элемент развернут и высота ребенка может попадать в рабочие границы
			if(element.IsExpanded&&children!=null&&children.Count>0)
			{
				foreach (ClashBase child in children)
				{
					if (child.IsFiltered)
					{
						Release(child);
						continue;
					}
					
					y = CheckElement(child, y, minY, maxY);
				}
			}
			return y;
		}

		void Release(ClashBase element, bool releaseChildren = false)
		{
			if (element.IsViewExist)
				clashesToRelease.Add(element);
		}

		void UpdateElement(ClashBase element, float y) => clashesToUpdate.Add(new UpdateElementData(){Element = element, Y = y});

		bool SetAreaHeight(float height)
		{
			bool change = false;
			if (MainScroll.content.rect.height != height)
			{
				change = true;
				MainScroll.content.sizeDelta = new Vector2(MainScroll.content.sizeDelta.x, height);
				Scroll.content.sizeDelta = new Vector2(Scroll.content.sizeDelta.x, height);
			}
			return change;
		}
		
	}
}
