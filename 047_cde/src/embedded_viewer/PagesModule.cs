/*
 * Drives page navigation for a paged document. It exposes previous and next buttons, a 1-based
 * current page number and the total page count to the UI. When the user clicks, scrolls or types a
 * page, it raises OnUserWantsToOpenPageIndex with a 0-based index but never changes the page
 * itself. Button states and the scrollbar are refreshed whenever the external index, count or
 * enabled properties change. The scrollbar runs reversed: value 1 is page 0.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace embedded_viewer
{
	public class PagesModule : IPagesModule, IPagesModuleUIConnection
	{
		private IGetEventedProperty<bool> IsEnabled;
		private IGetEventedProperty<int> currentPageIndexProp;
		private EventedProperty<int> currentPageNumberProp;
		private IGetEventedProperty<int?> currentPagesCountProp;

		public event Action<int> OnUserWantsToOpenPageIndex;

		private int currentPageIndex => currentPageIndexProp.Value;
		private int? currentPagesCount => currentPagesCountProp.Value;

		IconButtonConnection IPagesModuleUIConnection.prevPage => prevPage;
		IconButtonConnection IPagesModuleUIConnection.nextPage => nextBtn;
		IGetEventedProperty<int?> IPagesModuleUIConnection.totalPages => currentPagesCountProp;
		IGetEventedProperty<int> IPagesModuleUIConnection.currentPage => currentPageNumberProp;

		public PagesModule(IGetEventedProperty<bool> IsEnabled, IGetEventedProperty<int> currentPageIndexProp, IGetEventedProperty<int?> currentPagesCountProp, Scrollbar scrollbar)
		{
			this.scrollbar = scrollbar;
			this.IsEnabled = IsEnabled;
			this.currentPageIndexProp = currentPageIndexProp;
			this.currentPagesCountProp = currentPagesCountProp;
			this.currentPageNumberProp = new EventedProperty<int>();
			Init();
		}

		private void Init()
		{
			hasNextPage = new EventedProperty<bool>();
			hasPrevPage = new EventedProperty<bool>();
			
			prevPage = new IconButtonConnection(IsEnabled, hasPrevPage, HandlePrevPage);
			nextBtn = new IconButtonConnection(IsEnabled, hasNextPage, HandleNextPage);

			
			// The displayed number is the index plus one, so index 0 shows page 1.
			currentPageIndexProp.SetHandlerAndCall((val) => currentPageNumberProp.Value = val + 1);
			currentPageIndexProp.OnChanged += (val) => Refresh();
			currentPagesCountProp.OnChanged += (val) => Refresh();
			IsEnabled.OnChanged += (val) => Refresh();
			Refresh();
		}

		/// <summary>
		/// Hides the scrollbar and detaches the scroll listener.
		/// </summary>
		void IPagesModule.Close()
		{
			scrollbar.gameObject.SetActive(false);
			scrollbar.onValueChanged.RemoveListener(HandleScrollbarValueChanged);
		}

		private void HandleScrollbarValueChanged(float value)
		{
			// Scrolling is ignored when the scrollbar has fewer than two steps, or when it points
			// at the page already open.
			if (scrollPagesCount > 1)
			{
				int pageIndex = scrollPageIndex;
				if (pageIndex != currentPageIndex)
				{
					// An index outside the known page count, or any index while the count is
					// unknown, is logged instead of requested.
					if (currentPagesCount != null && pageIndex >= 0 && pageIndex < currentPagesCount.Value)
					{
						OnUserWantsToOpenPageIndex?.Invoke(pageIndex);
					}
					else
					{
						Debug.LogError("Exception invalid pages: " + (currentPagesCount == null) + " " + pageIndex);
					}
				}
			}
		}

		private void HandleNextPage()
		{
			// There is no range check here; the buttons are kept disabled at the ends through
			// hasNextPage and hasPrevPage.
			OnUserWantsToOpenPageIndex?.Invoke(currentPageIndex + 1);
		}

		private void HandlePrevPage()
		{
			OnUserWantsToOpenPageIndex?.Invoke((currentPageIndex - 1));
		}

		private void Refresh()
		{
			RefreshNextPrevButtons();
			RefreshScrollBar();
		}

		/// <summary>
		/// Distance between steps in scrollbar value; with 5 steps it is 0.25.
		/// </summary>
		private float DeltaStep => 1f / (scrollbar.numberOfSteps - 1);

		private int scrollPagesCount => scrollbar.numberOfSteps;
		/// <summary>
		/// Maps the reversed scrollbar value to a page index: with 5 steps, value 0.75 gives 0.75 /
		/// 0.25 = 3, and 4 - 3 = page index 1.
		/// </summary>
		private int scrollPageIndex => ((scrollbar.numberOfSteps - 1) - Mathf.RoundToInt(scrollbar.value / DeltaStep));

		private Scrollbar scrollbar;
		
		private void RefreshScrollBar()
		{
			// The scrollbar is shown only when the module is enabled and there is more than one
			// page.
			scrollbar.gameObject.SetActive(IsEnabled.Value && currentPagesCount != null && currentPagesCount.Value > 1);

			if (currentPagesCount != null && currentPagesCount.Value > 1) {
				// The scrollbar is reconfigured only when the step count or position disagree with
				// the page state. The listener is removed meanwhile so setting the value is not
				// fed back as a user request.
				if (scrollPagesCount != currentPagesCount.Value || scrollPageIndex != currentPageIndex) { 
					scrollbar.onValueChanged.RemoveListener(HandleScrollbarValueChanged);

					int numberOfSteps = currentPagesCount.Value;
					scrollbar.numberOfSteps = numberOfSteps;
					scrollbar.size = 1f / numberOfSteps;
					// With 5 pages and index 1, the value is (4 - 1) * 0.25 = 0.75, the inverse of
					// scrollPageIndex.
					float val = ((numberOfSteps - 1) - currentPageIndex) * DeltaStep;
					scrollbar.value = Mathf.Clamp01(val);
					
					scrollbar.onValueChanged.AddListener(HandleScrollbarValueChanged);
				}
			}
		}

		private void RefreshNextPrevButtons()
		{
			bool hasPrev = false, hasNext = false;
			int index = currentPageIndex;

			// While the page count is unknown, hasNext stays false.
			hasPrev = index > 0;
			if (currentPagesCount != null)
			{
				int count = currentPagesCount.Value;
				hasNext = index < count - 1;
			}

			hasNextPage.Value = hasNext;
			hasPrevPage.Value = hasPrev;
		}

		void IPagesModuleUIConnection.UserEnteredPageNumberHandler(int number)
		{
			// The user types 1-based numbers: 3 becomes index 2 and 0 is rejected. With an unknown
			// count, any index of 0 or more is requested.
			int index = number - 1;
			if (index >= 0 && ((currentPagesCount != null && index < currentPagesCount.Value) || currentPagesCount == null))
			{
				OnUserWantsToOpenPageIndex?.Invoke(index);
			}
		}

		IconButtonConnection prevPage;
		IconButtonConnection nextBtn;

		EventedProperty<bool> hasNextPage;
		EventedProperty<bool> hasPrevPage;
	}
}
