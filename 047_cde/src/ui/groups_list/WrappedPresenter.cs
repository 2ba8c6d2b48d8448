/*
 * Gives presenters and group delimiters one list-element type, so the list can sort, draw and
 * filter them together. PresenterWrapper forwards drawing, height, filtering and release to
 * whichever item it holds through commonPart. It builds groupOrder from the group's order plus a
 * suffix. The file also defines a presenter with its own selected flag, and a value struct pairing
 * an item with a wanted toggle state.
 */
using UnityEngine;

namespace ui.groups_list
{

    /*
            данные это минимум инфы - id, интерфейс для ui. контент у элемента ui и есть. асинхронности картинок и прочего - дело ui.
             */
    public class PresenterWrapper<PRESENTER> : ui6.IDrawableCustomHeight, ui6.IFilterable where PRESENTER : class, ui6.IDrawableCustomHeight, ICommonPresenterInGroup, ui6.ISelectable
	{
		/// <summary>
		/// These suffixes make a delimiter sort just above its group's items. For example, group
		/// order "b" gives "b0" for the delimiter and "b1" for presenters.
		/// </summary>
		private const string GROUP_DELIMETER_ORDER = "0";
		private const string GROUP_ITEM_ORDER = "1";

		public string groupOrder { get; private set; }
		public PRESENTER presenter { get; private set; }
		public DelimeterData delimeterData { get; private set; }
		public ICommonPresenterInGroup commonPart { get; private set; }

		public PresenterWrapper(PRESENTER presenter, Group group) : this(presenter, null, group) { }
		public PresenterWrapper(DelimeterData delimeterData, Group group) : this(null, delimeterData, group) { }
		private PresenterWrapper(PRESENTER presenter, DelimeterData delimeterData, Group group) 
		{ 
			this.delimeterData = delimeterData; 
			this.presenter = presenter;
			if (presenter != null)
			{
				commonPart = presenter;
			}
			else if (delimeterData != null)
			{
				commonPart = delimeterData.item;
			}
			RefreshGroup(group);
		}

		public bool IsViewExist => commonPart.IsViewExist;

		/// <summary>
		/// Only the suffix depends on the wrapper kind, and a wrapper holding neither item keeps
		/// its previous groupOrder.
		/// </summary>
		public void RefreshGroup(Group group) 
		{
			if (presenter != null)
			{
				groupOrder = group.order + GROUP_ITEM_ORDER;
			}
			else if(delimeterData != null)
			{
				groupOrder = group.order + GROUP_DELIMETER_ORDER;
			}
		}

		/// <summary>
		/// Delimiter wrappers have no presenter, so selecting them does nothing.
		/// </summary>
		public void SelectIfPresenter(bool select)
		{
			presenter?.Select(select);
		}

		public bool isFiltered { get => commonPart.isFiltered; set => commonPart.isFiltered = value; }
		public float height => commonPart.height;
		public void Create(Transform parent) => commonPart.Create(parent);
		public void Release() => commonPart.Release();
		public void SetPosition(float x, float y) => commonPart.SetPosition(x, y);
	}

	public abstract class SelectableToggleablePresenter<VIEW, DATA> : ui6.ToggleablePresenter<VIEW, DATA>, ui6.ISelectable, ui6.IHasSelectedState where VIEW: class, ui6.IClickable, ui6.IViewPrefab
	{
		public SelectableToggleablePresenter(DATA data, VIEW prefab, float height) : base(data, prefab, height) { }
		public bool IsSelected { get; private set; }
		/// <summary>
		/// Refreshes the view right away so it shows the new selected state.
		/// </summary>
		public void Select(bool state)
		{
			IsSelected = state;
			RefreshView();
		}
	}
	public struct ToggleDataStruct<DATA> : ui6.ITogglable, ui6.IHasToggleState
	{
		public DATA data { get; private set; }
		public bool IsToggled { get; private set; }
		public ToggleDataStruct(DATA data, bool isToggled) 
		{
			this.data = data;
			IsToggled = isToggled;
		}
		/// <summary>
		/// Because this is a struct, the change applies only to the copy it is called on.
		/// </summary>
		public void Toggle(bool state)
		{
			IsToggled = state;
		}
	}
}
