using aux;
using input2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/*
	select in list: instatnt focus on presenter it's filtered is not need, so we can move focus not smooth but instantly
 */

namespace ui.groups_list
{
	public class GroupsListGeneric<PRESENTER>: IToggleConsumer where PRESENTER: class, IToggleablePresenterInGroup, ui6.ISelectable
	{
		private ui6.IListBuilder listBuilder;
		private UpDownArrowsConsumer arrowsConsumer;

		private IComparer<string> groupsComparer;
		private IComparer<string> orderInGroupComparer;

		private List<PresenterWrapper<PRESENTER>> wrappers = new List<PresenterWrapper<PRESENTER>>();
		private Dictionary<string, Group> id2group = new Dictionary<string, Group>();

		private PresenterWrapper<PRESENTER> lastPassiveSelected = null;
		private PresenterWrapper<PRESENTER> lastToggled = null;

		private PresenterWrapper<PRESENTER> _shiftBaseElement;

		private PresenterWrapper<PRESENTER> shiftBaseElement
		{
			get
			{
				//if filtered algo broken
				if (_shiftBaseElement != null && _shiftBaseElement.isFiltered)
				{
					return null;
				}
				return _shiftBaseElement;
			}
			set
			{
				_shiftBaseElement = value;
			}
		}

		private bool multiToggleEnabled = true;


		/// <param name="needScrollToElement">Don't set with true! Now it's reserved by stupid tests!</param>
		/// <param name="forceFocusOnTop">Don't set with true! Now it's reserved by stupid tests!</param>
		/// <param name="tryExecuteThisFrame">Don't set with false! Now it's reserved by stupid tests!</param>
		public void FocusOnFirstVisibleElem(float time = 0f, bool forceFocusOnTop = false, bool tryExecuteThisFrame = true, bool centerOnElement = false)
		{
			int? next;
			var first = FindConsecutiveVisibleElement(0, true, out next);
			if (first != null)
			{
				listBuilder.FocusOnElem(first, time, forceFocusOnTop, tryExecuteThisFrame, centerOnElement);
			}
		}

		public void FocusOnElem(PRESENTER elem, float time = 0f, bool forceFocusOnTop = false, bool tryExecuteThisFrame = true, bool centerOnElement = false)
		{
			if (FindWrapper(elem) is PresenterWrapper<PRESENTER> wrapper)
			{
				listBuilder.FocusOnElem(wrapper, time, forceFocusOnTop, tryExecuteThisFrame, centerOnElement);
			}
		}

		private readonly AutoResetInTwoFramesProperty<bool> isVerticalArrowHandled = new AutoResetInTwoFramesProperty<bool>(false);
		public IGetEventedProperty<bool> IsVerticalArrowHandled => isVerticalArrowHandled;

		public void ToggleMultiOpertaions(bool enabled)
		{
			if (multiToggleEnabled != enabled)
			{
				multiToggleEnabled = enabled;
				ClearAllPassiveSelected();
			}
		}

		public bool HasAnyGroups => id2group.Count > 0;

		public void SetGroup(string groupid, Group group, bool refreshOrder = false, bool refreshDelimeters = false)
		{
			id2group[groupid] = group;
			RefreshOrderOrGroups(refreshOrder, refreshDelimeters, true);
		}
		public void RemoveGroup(string groupid, bool refreshOrder, bool refreshDelimeters)
		{
			id2group.Remove(groupid);
			RefreshOrderOrGroups(refreshOrder, refreshDelimeters, true);
		}
		public void RemoveAllGroups(bool refreshOrder = true, bool refreshDelimeters = true)
		{
			id2group.Clear();
			RefreshOrderOrGroups(refreshOrder, refreshDelimeters, true);
		}

		private bool _isActive;
		public bool IsActive
		{
			get { return _isActive; }
			set { _isActive = value; listBuilder.IsActive = value; }
		}

		private IComparer<PresenterWrapper<PRESENTER>> wrappersComparerInstance;

		private System.Func<IDelimeterInGroup> delimeterBuilder;
		private bool canShowDelimeter;
		private List<TriggerData> triggers;

		public event Action<List<ToggleDataStruct<PRESENTER>>> OnItemsSelectedByEnter;
		public event Action<List<ToggleDataStruct<PRESENTER>>, PRESENTER> OnItemsSelectedByEnterWithFirstItem;

		public IReadOnlyList<PresenterWrapper<PRESENTER>> Wrappers => wrappers;

		public GroupsListGeneric(ui6.IListBuilder listBuilder,
			System.Func<IDelimeterInGroup> delimeterBuilder = null,
			IComparer<string> groupsComparer = null, IComparer<string> orderInGroupComparer = null,
			bool moveSelectorOnEnter = false, bool canShowDelimeter = true)
		{
			this.listBuilder = listBuilder;
			this.canShowDelimeter = canShowDelimeter;
			this.delimeterBuilder = delimeterBuilder;
			this.groupsComparer = groupsComparer ?? Comparer<string>.Default;
			this.orderInGroupComparer = orderInGroupComparer ?? Comparer<string>.Default;
			this.moveSelectorOnEnter = moveSelectorOnEnter;
			this.wrappersComparerInstance = Comparer<PresenterWrapper<PRESENTER>>.Create(WrappersComparer);
			listBuilder.LinkList(new ui6.ElementsHolderCustom<PresenterWrapper<PRESENTER>>(wrappers));
			InitHotkeys();
			RefreshOrderOrGroups(true, true, true);
		}

		/// <summary>
		/// Just force TabsView to change value 
		/// </summary>
		public void FullRefresh(IEnumerable<PRESENTER> presentersData, bool instantRefresh = true)
		{
			wrappers.RemoveAll(w =>
			{
				this.RemoveItemData(w.commonPart);
				return true;
			});
			this.AddRange(presentersData);
			if (instantRefresh)
			{
				ReOrder();
			}
		}

		/// <summary>
		/// Срабатывает при нажатии хоткеев
		/// </summary>
		public void SelectFirstPresenterPassive()
		{
			ClearAllPassiveSelected();

			var firstWrapper = FindConsecutiveVisibleElement(0, true, out var nextIndex);
			firstWrapper?.SelectIfPresenter(true);

			lastPassiveSelected = firstWrapper;
		}

		public void SelectSpecificPresenterPassive(PRESENTER presenter, bool byClick = false)
		{
			ClearAllPassiveSelected();
			foreach (var wrapper in wrappers)
			{
				if (wrapper.presenter == presenter)
				{
					presenter.Select(true);
					lastPassiveSelected = wrapper;
					if (byClick)
					{
						lastToggled = wrapper;
					}
					break;
				}
			}
		}

		public void DeselectSpecificPresenterPassive(PRESENTER presenter)
		{
			if (presenter.IsSelected)
			{
				int count = 0;
				foreach (var wrapper in wrappers)
				{
					if (wrapper.presenter == presenter)
					{
						presenter.Select(false);
					}
					if (wrapper.presenter?.IsSelected == true)
					{
						count++;
					}
				}
				if (count == 0)
				{
					lastPassiveSelected = null;
				}
			}
		}

		public void Add(PRESENTER presenter, bool instantRefresh = false)
		{
			AddItem(presenter);
			if (instantRefresh)
			{
				ReOrder();
			}
		}

		public void InsertInOrder(PRESENTER presenter)
		{
			var newWrapper = CreateWrapper(presenter, GetItemGroup(presenter));
			var place = wrappers.BinarySearch(newWrapper, wrappersComparerInstance);
			if (place < 0)
			{
				place = ~place;
				wrappers.Insert(place, newWrapper);
			}
			else
			{
				wrappers.Insert(place, newWrapper);
			}
		}

		public void Remove(IEnumerable<ICommonPresenterInGroup> presentersData, bool instantRefresh = true)
		{
			var set = presentersData as HashSet<ICommonPresenterInGroup> ?? new HashSet<ICommonPresenterInGroup>(presentersData);
			wrappers.RemoveAll(w =>
			{
				if (set.Contains(w.commonPart))
				{
					RemoveItemData(w.commonPart);
					return true;
				}
				return false;
			});
			if (instantRefresh)
			{
				this.ReOrder();
			}
		}
		public void Remove(ICommonPresenterInGroup presenterData, bool instantRefresh)
		{
			wrappers.RemoveAll(w =>
			{
				var check = w.commonPart == presenterData;
				if (check)
				{
					RemoveItemData(presenterData);
				}
				return check;
			});
			if (instantRefresh)
			{
				this.ReOrder();
			}
		}

		public void ReOrder()
		{
			RefreshOrderOrGroups(true, true);
		}

		public void RefreshDelimeters()
		{
			RefreshOrderOrGroups(false, true);
		}

		public void RefreshOrderOrGroups(bool order, bool delimeters)
		{
			RefreshOrderOrGroups(order, delimeters, false);
		}
		private void RefreshOrderOrGroups(bool order, bool delimeters, bool groupsJustChanged)
		{
			bool hasAnyGroup = HasAnyGroups || groupsJustChanged;
			if (order)
			{
				if (hasAnyGroup)
				{
					RefreshGroupsOnPresenters();
				}
				Sort();
			}
			if (delimeters && hasAnyGroup)
			{
				RefreshDelimetersVisibility();
			}
			listBuilder.SetDirty();
		}
		private bool moveSelectorOnEnter = false;

		#region Clicks handlers

		public List<ToggleDataStruct<PRESENTER>> Presenter_OnClick(PRESENTER presenter, out PRESENTER firstClickedElement)
		{
			ClearAllPassiveSelected();
			var result = new List<ToggleDataStruct<PRESENTER>>();
			var wrapper = FindWrapper(presenter);
			if (wrapper != null) 
			{
				if (multiToggleEnabled && InputHelper.IsAnyShiftPressed)
				{
					var firstElement = lastToggled?.presenter;

					bool newValue;
					List<PRESENTER> toggledPresenters;

					UIHelperShared.ShiftToggle(wrappers.Select(w => w.presenter)
						.Where(r => r != null && !r.isFiltered)
						.ToList(), firstElement, presenter, out toggledPresenters, out newValue);

					foreach (var item in toggledPresenters)
					{
						result.Add(new ToggleDataStruct<PRESENTER>(item, newValue));
					}
					firstClickedElement = firstElement;
				}
				else
				{
					result = new List<ToggleDataStruct<PRESENTER>>()
					{
						new ToggleDataStruct<PRESENTER>(presenter, !presenter.IsToggled)
					};
					firstClickedElement = presenter;
				}
				lastPassiveSelected = lastToggled = wrapper;
			}
			else
			{
				firstClickedElement = null;
			}
			return result;
		}
		public List<ToggleDataStruct<PRESENTER>> Presenter_OnClick(PRESENTER presenter) => Presenter_OnClick(presenter, out _);
		#endregion


		private PresenterWrapper<PRESENTER> FindWrapper(PRESENTER presenter) 
		{
			if (presenter == null) { return null; }
			int index = wrappers.FindIndex(delegate (PresenterWrapper<PRESENTER> w) { return w.presenter == presenter; });
			if (index >= 0)
			{
				return wrappers[index];
			}
			return null;
		}

		/// <summary>
		/// Добавление в конец списка (сортировка)
		/// </summary>
		private void AddRange(IEnumerable<PRESENTER> dataList)
		{
			foreach (var item in dataList)
			{
				AddItem(item);
			}
		}
		
		private void AddItem(PRESENTER presenterR) 
		{
			wrappers.Add(CreateWrapper(presenterR, GetItemGroup(presenterR)));
		}

		bool IToggleConsumer.IsActive => IsActive;

		void IConsumer.Consume(IReusableData inputData)
		{
			arrowsConsumer.Consume(inputData);
			input2.Strategy.Consume(inputData, triggers);
		}

		void IConsumer.Fill(Input2Log log)
		{
			log.Add("GroupsList");
			arrowsConsumer.Fill(log);
			UIHelperShared.Fill(log, triggers, true);
		}

		#region Handlers
		private void InitHotkeys()
		{
			arrowsConsumer = new UpDownArrowsConsumer();
			arrowsConsumer.HandleArrow += HandleVerticalArrow;
			this.triggers = new List<TriggerData>()
			{
				new TriggerData("Enter", HandleEnter, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
				new TriggerData("Ctrl-A", PassiveSelectAll, () => multiToggleEnabled, new HotKeyConfig(KeyCode.A, HotkeyOptions.FullMatch_Blocker_NotLetter, KeyCode.LeftControl))
			};
			this.triggers.AddRange(PageUpPageDownHelper.GetPageUpDownTriggerDatas(this.KeyPageUpDownHandler));
			this.triggers.Add(new TriggerData("Key Home", this.KeyHomeHandler, new HotKeyConfig(KeyCode.Home, HotkeyOptions.FullMatch_Blocker_NotLetter)));
            this.triggers.Add(new TriggerData("Key End", this.KeyEndHandler, new HotKeyConfig(KeyCode.End, HotkeyOptions.FullMatch_Blocker_NotLetter)));
        }

        private void KeyPageUpDownHandler(bool down)
		{
			listBuilder.SwitchPage(down);
		}

		private void KeyHomeHandler()
		{
			listBuilder.ScrollToTop();
		}
        
        private void KeyEndHandler()
		{
			listBuilder.ScrollToBottom();
		}

		private void HandleVerticalArrow(bool down, IReusableData inputData)
		{
			isVerticalArrowHandled.Value = true;
			var curr = GetNext(down, out int? nextIndex);
			if (curr == null)
			{
				if (down)
					curr = FindConsecutiveVisibleElement(0, true, out nextIndex);
				else
					curr = FindConsecutiveVisibleElement(wrappers.Count - 1, false, out nextIndex);
			}
			if (curr != null)
			{
				ClearAllPassiveSelected();

				listBuilder.FocusOnElem(curr, 0f, false, true, false);

				if (multiToggleEnabled && inputData.AnyShiftPressed())
				{
					if (shiftBaseElement == null)
					{
						shiftBaseElement = lastPassiveSelected;
					}
					if (shiftBaseElement == null)
					{
						shiftBaseElement = curr;
					}
					if (shiftBaseElement != null)
					{
						int first = wrappers.FindIndex((p) => p == shiftBaseElement);
						int second = wrappers.FindIndex((p) => p == curr);
						if (first >= 0 && second >= 0)
						{
							int min = Mathf.Min(first, second);
							int max = Mathf.Max(first, second);
							for (int i = min; i <= max; i++)
							{
								wrappers[i].SelectIfPresenter(true);
							}
						}
					}
				}
				else
				{
					shiftBaseElement = null;
					curr.SelectIfPresenter(true);
				}

				lastPassiveSelected = curr;
			}
		}

		/// <returns>found wrapper or null if not found</returns>
		private PresenterWrapper<PRESENTER> FindConsecutiveVisibleElement(int index, bool down, out int? nextIndex)
		{
			nextIndex = null;
			if (wrappers.Count == 0)
			{
				return null;
			}
			int res = ListUtil.FindConsecutiveItemIndex(wrappers, index, down, (w) => w.presenter != null && !w.presenter.isFiltered);
			if (res >= 0)
			{
				nextIndex = res;
				return wrappers[res];
			}
			nextIndex = null;
			return null;
		}

		private void HandleEnter()
		{
			var selectedElements = wrappers.Where(r => r.presenter != null && !r.isFiltered && r.presenter.IsSelected).ToList();
			if (selectedElements.Any())
			{
				var toToggle = true;
				var allToggled = selectedElements.TrueForAll(p => p.presenter.IsToggled);
				if (allToggled)
				{
					toToggle = false;
				}

				var toggleData = new List<ToggleDataStruct<PRESENTER>>();
				foreach (var presenterWrapper in selectedElements)
				{
					toggleData.Add(new ToggleDataStruct<PRESENTER>(presenterWrapper.presenter, toToggle));
				}

				if (moveSelectorOnEnter)
				{
					PassiveSelectNext();
				}
				else
				{
					ClearAllPassiveSelected();
				}

				if (toggleData.Any())
				{
					lastToggled = shiftBaseElement ?? selectedElements.First();
					OnItemsSelectedByEnter?.Invoke(toggleData);
					OnItemsSelectedByEnterWithFirstItem?.Invoke(toggleData, lastToggled.presenter);
				}
			}
		}

		private void PassiveSelectAll()
		{
			if (multiToggleEnabled)
			{
				foreach (var wrapper in wrappers)
				{
					wrapper.SelectIfPresenter(true);
				}
			}
		}

		public void ClearAllPassiveSelected()
		{
			foreach (var wrapper in wrappers)
			{
				wrapper.SelectIfPresenter(false);
			}
		}

		private PresenterWrapper<PRESENTER> GetNext(bool down, out int? nextIndex)
		{
			int selectedPresenterIndex = wrappers.FindIndex(delegate (PresenterWrapper<PRESENTER> w) { return w == lastPassiveSelected; });
			PresenterWrapper<PRESENTER> newSelectedPresenter = null;
			nextIndex = null;
			if (selectedPresenterIndex >= 0)
			{
				int? candidateIndex = ListUtil.GetConsecutiveIndex(wrappers, selectedPresenterIndex, down);
				if (candidateIndex != null)
				{
					newSelectedPresenter = FindConsecutiveVisibleElement(candidateIndex.Value, down, out nextIndex);
				}
				if (newSelectedPresenter == null)
				{
					newSelectedPresenter = FindConsecutiveVisibleElement(selectedPresenterIndex, !down, out nextIndex);
				}
			}
			return newSelectedPresenter;
		}

		public void PassiveSelectNext()
		{
			var newSelectedPresenter = GetNext(true, out int? nextIndex);
			if (newSelectedPresenter != null)
			{
				ClearAllPassiveSelected();

				listBuilder.FocusOnElem(newSelectedPresenter, 0f, false, true, false);

				newSelectedPresenter.SelectIfPresenter(true);

				lastPassiveSelected = newSelectedPresenter;
			}
		}

		#endregion Handlers

		#region Process delimeters

		Group GetDefaultGroup() => new Group("");

		Group GetItemGroup(PRESENTER presenter)
		{
			Group group;
			if (id2group.TryGetValue(presenter.groupId, out group))
			{
				return group;
			}
			return GetDefaultGroup();
		}

		PresenterWrapper<PRESENTER> CreateWrapper(DelimeterData delimeterData, Group group) 
		{
			var ret = new PresenterWrapper<PRESENTER>(delimeterData, group);
			listBuilder.SetDirty();
			return ret;
		}

		PresenterWrapper<PRESENTER> CreateWrapper(PRESENTER presenter, Group group)
		{
			var ret = new PresenterWrapper<PRESENTER>(presenter, group);
			listBuilder.SetDirty();
			return ret;
		}

		bool RemoveUnusedDelimeters(PresenterWrapper<PRESENTER> wrapper) 
		{
			if (wrapper.delimeterData != null && !wrapper.delimeterData.used)
			{
				RemoveItemData(wrapper.commonPart);
				return true;
			}
			return false;
		}

		void RemoveItemData(ICommonPresenterInGroup presenter)
		{
			if (presenter == lastPassiveSelected)
			{
				lastPassiveSelected = null;
			}
			if (presenter == lastToggled)
			{
				lastToggled = null;
			}
			if (presenter == shiftBaseElement)
			{
				shiftBaseElement = null;
			}

			presenter.Release();
			listBuilder.SetDirty();
		}

		void LogErrorInUnityEditor(string str) 
		{
#if UNITY_EDITOR
			UnityEngine.Debug.LogError(str);
#endif
		}

		void RefreshGroupsOnPresenters() 
		{
			foreach (var wrapper in wrappers)
			{
				if (wrapper.presenter != null)
				{
					var group = GetItemGroup(wrapper.presenter);
					wrapper.RefreshGroup(group);
				}
			}
		}

		/// <summary>
		/// Проходим от конца списка, смотрим у элементов groupOrder. 
		/// Если groupOrder не соотвествует требуемый, то удаляем элемент (если Presenter) или перемещаем (если Delemiter).
		/// Отсутствующие группы добавляем в конец списка. После добавления удаляем их из необходимых GroupOrder
		/// Остается нужный набор GroupOrder, которые надо разместить в нужных местах. Проходим их по списку, когда находим - перемещаем на новое место.
		/// </summary>
		void RefreshDelimetersVisibility()
		{
			wrappers.ForEach(d => {
				if (d.delimeterData != null)
				{
					d.delimeterData.used = false;
				}
			});
			PRESENTER prev = null;
			for (int i = wrappers.Count - 1; i >= 0; i--)
			{
				var presenter = wrappers[i].presenter;
				if (presenter != null && !presenter.isFiltered)
				{
					if (prev != null && !prev.isFiltered)
					{
						if (canShowDelimeter && !IsSameGroup(presenter, prev))//insert delimeter for last element in group above
						{
							var prevGroup = GetItemGroup(prev);
							GetDelimeterAndUseAt(i + 1, prevGroup);
						}
					}
					prev = presenter;
				}
			}
			if (prev != null && !prev.isFiltered)//the group of very top element must show caption if exists
			{
				var group = GetItemGroup(prev);//if some delimeters used above some his must be before last presenter wrapper
				if (group.visibleCaption != null)
				{
					GetDelimeterAndUseAt(0, group);
				}
			}


			//After all
			wrappers.RemoveAll(RemoveUnusedDelimeters);
		}

		void GetDelimeterAndUseAt(int i, Group group) 
		{
			DelimeterData delimeterData = null;

			var wra = wrappers[i];
			if (wra.delimeterData != null && !wra.delimeterData.used)
			{
				delimeterData = wra.delimeterData;
			}
			if (delimeterData == null)
			{
				var unusedDelimeter = wrappers.FindLast((p) => p.delimeterData != null && !p.delimeterData.used);
				if (unusedDelimeter != null)
				{
					delimeterData = unusedDelimeter.delimeterData;
				}
			}

			if (delimeterData == null)
			{
				var delimeter = ConstuctDelimeter();
				if (delimeter != null)
				{
					delimeterData = new DelimeterData(delimeter, false);
					wrappers.Insert(i, CreateWrapper(delimeterData, group));
				}
			}

			if (delimeterData != null)
			{
				delimeterData.item.Refresh(group);
				delimeterData.used = true;

				int wrapperIndex = wrappers.FindIndex((w) => w.delimeterData == delimeterData);
				if (wrapperIndex >= 0)
				{
					if (wrapperIndex != i)
					{
						var wrapper = wrappers[wrapperIndex];
						wrappers.RemoveAt(wrapperIndex);
						int toIndex = wrapperIndex < i ? i - 1 : i;
						wrappers.Insert(toIndex, wrapper);
					}
				}
				else
				{
					LogErrorInUnityEditor("delimeter in delimeters list but not in presenters");
				}
			}
		}

		/// <returns>Prefab Instance</returns>
		IDelimeterInGroup ConstuctDelimeter()
		{
			if (delimeterBuilder != null)
			{
				return delimeterBuilder();
			}
			LogErrorInUnityEditor("delimeter builder required");
			return null;
		}

		bool IsSameGroup(PRESENTER a, PRESENTER b)
		{
			return a.groupId == b.groupId;
		}

		#endregion Process delimeters

		void Sort()
		{
			wrappers.Sort(WrappersComparer);
			listBuilder.SetDirty();
		}

		/// <returns>< 0 If x is less than y. 0 If x equals y. > 0 If x is greater than y.</returns>
		int WrappersComparer(PresenterWrapper<PRESENTER> x, PresenterWrapper<PRESENTER> y)
		{
			int cmp = HasAnyGroups ? groupsComparer.Compare(x.groupOrder, y.groupOrder) : 0;
			if (cmp != 0)
			{
				return cmp;
			}
			var xOrder = x.commonPart.orderInGroup;
			var yOrder = y.commonPart.orderInGroup;
			if (xOrder != null && yOrder != null)
			{
				return orderInGroupComparer.Compare(xOrder, yOrder);
			}
			return xOrder == null && yOrder == null ? 0 : (xOrder == null ? -1 : 1);
		}
	}
	public struct Group
	{
		public string order;//Выше только тот, у чье порядок строковый меньше
		public string visibleCaption;//If null -> not used

		public Group(string order, string visibleCaption = null)
		{
			this.order = order;
			this.visibleCaption = visibleCaption;
			if (order == null)
			{
				Debug.LogError("null group order not supported");
			}
		}
	}
}
