/*
 * Holds SmartHoverTextButtons in a doubly linked list of wrappers with a single selection driven
 * by both pointer and keyboard. Hovering a button selects it, and ending the hover clears the
 * selection only if that button still holds it. Up/down arrows move the selection to the next
 * active item in that direction, and Enter runs the selected item's callback if it is active. As
 * an IConsumer, Consume feeds input first to the arrow consumer and then to the Enter trigger, and
 * Fill lists both for the input log.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using input2;
using ui6;

public class SmartHoverActionList : IConsumer
{
	/// <summary>
	/// Subscribes to the button's click and hover events in its constructor; the subscriptions
	/// remain until Detach, which only Clear calls here.
	/// </summary>
	class ButtonWrapper : ISelectable, IHasSelectedState
	{
		SmartHoverTextButton button;
		Action onClick;
		Action<ButtonWrapper> onBeginHover;
		Action<ButtonWrapper> onEndHover;

		public ButtonWrapper Prev { get; set; }
		public ButtonWrapper Next { get; set; }
		public bool IsVisible => button.IsVisible;
		public bool IsActive => button.IsActive;
		public bool IsSelected { get; private set; }

		public ButtonWrapper(SmartHoverTextButton button, Action onClick, Action<ButtonWrapper> onBeginHover, Action<ButtonWrapper> onEndHover)
		{
			this.button = button;
			this.onClick = onClick;
			this.onBeginHover = onBeginHover;
			this.onEndHover = onEndHover;

			button.OnClick += Button_OnClick;
			button.OnBeginHover += Button_OnBeginHover;
			button.OnEndHover += Button_OnEndHover;
		}

		/// <summary>
		/// Keeps IsSelected and the button's background highlight in step.
		/// </summary>
		public void Select(bool state)
		{
			IsSelected = state;
			button.SetSelected(state);
		}

		public void HandleEnter()
		{
			onClick?.Invoke();
		}

		public void Detach()
		{
			button.OnClick -= Button_OnClick;
			button.OnBeginHover -= Button_OnBeginHover;
			button.OnEndHover -= Button_OnEndHover;
		}

		private void Button_OnClick()
		{
			onClick?.Invoke();
		}

		private void Button_OnBeginHover()
		{
			onBeginHover?.Invoke(this);
		}

		private void Button_OnEndHover()
		{
			onEndHover?.Invoke(this);
		}
	}

	/// <summary>
	/// Head and tail of the list; both are null exactly when the list is empty.
	/// </summary>
	ButtonWrapper firstItem = null;
	ButtonWrapper lastItem = null;
	SelectionHolder<ButtonWrapper> selection;
	List<TriggerData> triggers;
	UpDownArrowsConsumer arrowsConsumer;

	public SmartHoverActionList()
	{
		selection = new SelectionHolder<ButtonWrapper>();
		InitHotkeys();
	}

	/// <summary>
	/// Appends at the tail in constant time; an empty list gets the item as both head and tail.
	/// </summary>
	public void Add(SmartHoverTextButton button, Action callback)
	{
		ButtonWrapper newItem = new ButtonWrapper(button, callback, SetSelectionTo, TryResetSelectionFrom);
		if(firstItem == null)
		{
			firstItem = lastItem = newItem;
			return;
		}

		lastItem.Next = newItem;
		newItem.Prev = lastItem;
		lastItem = newItem;
	}

	/// <summary>
	/// Example: for A,B,C and index 2, the walk stops on C and the new item goes before it, giving
	/// A,B,new,C; for A,B and index 5, it stops on B and the item is appended with an error logged.
	/// </summary>
	public void Insert(int index, SmartHoverTextButton button, Action callback)
	{
		ButtonWrapper newItem = new ButtonWrapper(button, callback, SetSelectionTo, TryResetSelectionFrom);

		if(firstItem == null)
		{
			firstItem = lastItem = newItem;
			Debug.LogError("Trying to insert with index into empty list - inserted as first item instead");
			return;
		}

		if(index == 0)
		{
			newItem.Next = firstItem;
			firstItem.Prev = newItem;
			firstItem = newItem;
			return;
		}

		int numIterations = 0;
		ButtonWrapper curItem = firstItem;
		// The empty loop walks until index steps are taken or the last item is reached.
		for(; numIterations < index && curItem.Next != null; numIterations++, curItem = curItem.Next) { }

		if(numIterations < index)	// List is shorter than index - inserting at the end
		{
			curItem.Next = newItem;
			newItem.Prev = curItem;
			lastItem = newItem;
			Debug.LogError("Trying to insert with index into shorter list - inserted as last item instead");
			return;
		}

		// With a positive index, curItem sits at that position and has a predecessor, so the new
		// item is linked between the two.
		newItem.Prev = curItem.Prev;
		newItem.Prev.Next = newItem;

		newItem.Next = curItem;
		curItem.Prev = newItem;
	}

	public void ResetSelection()
	{
		selection.Set(null);
	}

	/// <summary>
	/// The next link is read before the current item's links are cleared. Every wrapper is
	/// detached, and the selection is reset so no removed item stays selected.
	/// </summary>
	public void Clear()
	{
		for(ButtonWrapper item = firstItem, nextItem; item != null; item = nextItem)
		{
			nextItem = item.Next;
			item.Detach();
			item.Prev = item.Next = null;
		}
		firstItem = lastItem = null;
		selection.Set(null);
	}

	public int GetItemCount()
	{
		int result = 0;
		for(ButtonWrapper item = firstItem; item != null; item = item.Next)
		{
			result++;
		}
		return result;
	}

	/// <summary>
	/// Counts items whose button is active in its own right (activeSelf), which can differ from
	/// IsActive, the check used for arrow navigation.
	/// </summary>
	public int GetVisibleItemCount()
	{
		int result = 0;
		for(ButtonWrapper item = firstItem; item != null; item = item.Next)
		{
			if(item.IsVisible) {
				result++;
			}
		}
		return result;
	}

	void SetSelectionTo(ButtonWrapper item)
	{
		selection.Set(item);
	}

	/// <summary>
	/// A hover ending on an item the keyboard has already moved away from leaves the newer
	/// selection alone.
	/// </summary>
	void TryResetSelectionFrom(ButtonWrapper item)
	{
		if(ReferenceEquals(selection.current, item))
		{
			selection.Set(null);
		}
	}

	void InitHotkeys()
	{
		triggers = new List<TriggerData> {
			new TriggerData("Enter", HandleEnter, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter))
		};

		arrowsConsumer = new UpDownArrowsConsumer();
		arrowsConsumer.HandleArrow += ArrowsConsumer_HandleArrow;
	}

	/// <summary>
	/// With nothing selected, down picks firstItem and up picks lastItem even if that item is
	/// inactive. Otherwise inactive items are skipped; e.g. from A in A, B(inactive), C, down
	/// selects C. If no active item lies ahead, the selection stays put.
	/// </summary>
	void ArrowsConsumer_HandleArrow(bool isDown, IReusableData inputData)
	{
		if(selection.current == null)
		{
			selection.Set(isDown ? firstItem : lastItem);
			return;
		}

		for(var next = isDown ? selection.current.Next : selection.current.Prev; next != null; next = isDown ? next.Next : next.Prev)
		{
			if(next.IsActive)
			{
				selection.Set(next);
				return;
			}
		}
	}

	/// <summary>
	/// A selection that landed on an inactive end item does nothing on Enter.
	/// </summary>
	void HandleEnter()
	{
		if(selection.current != null && selection.current.IsActive)
		{
			selection.current.HandleEnter();
		}
	}

	public void Consume(IReusableData inputData)
	{
		arrowsConsumer.Consume(inputData);
		Strategy.Consume(inputData, triggers);
	}

	public void Fill(Input2Log log)
	{
		log.Add("Action List");
		arrowsConsumer.Fill(log);
		UIHelperShared.Fill(log, triggers, true);
	}
}
