/*
 * Builds radio-style selection lists out of toggle buttons. BaseRadioGroupItem wraps a
 * ToggleButton, raises OnAction with its model when clicked, and can lay itself out as a
 * full-width row. Subclasses differ in the model they carry (a long id or an INamed) and in extra
 * visuals. RadioGroup owns a serialized array of long-id items and initializes them in Start. It
 * turns clicks into a SelectedItem change, and on refresh it switches each item's toggle to
 * whether its id equals SelectedItem.
 */
using System;
using UnityEngine;
using ui.text;
using ui5;
using iGUI;


namespace ui.common
{
	[RequireComponent(typeof(ToggleButton), typeof(StyleController))]
	public abstract class BaseRadioGroupItem<DataType> : MonoBehaviour
	{
		public ToggleButton holder;
		private StyleController styleController;
		public abstract void Repaint(DataType model);
		public virtual float ItemHeight => holder.rect.height;
		public virtual DataType Model { get; set; }

		public string Title
		{
			get => holder.Title;
			set => holder.Title = value;
		}

		protected virtual void Awake()
		{
			// Falls back to the ToggleButton on this object; RequireComponent ensures one exists.
			if( holder == null)
			{
				holder = GetComponent<ToggleButton>();
			}

			styleController = holder.GetComponent<StyleController>();
		}
		protected virtual void Start()
		{
			holder.clickCallback += FireAction;
		}

		public virtual void Release()
		{
			Reset();
		}

		public virtual void Reset()
		{
			styleController?.Reset();
			OnAction = null;
			// int.MinValue marks the item as not rendered since the reset, because it is below any
			// Time.renderedFrameCount.
			WasRenderedInFrame = int.MinValue;
		}

		public bool Selected
		{
			get => holder.IsOn;
			set
			{
				// Equal values return early, so On or Off is never called on a button already in
				// that state.
				if (Selected == value)
				{
					return;
				}

				if (value)
				{
					holder.On();
				}
				else
				{
					holder.Off();
				}
			}
		}

		public event Action<DataType> OnAction;
		protected virtual void FireAction()
		{
			OnAction?.Invoke(Model);
		}

		public int WasRenderedInFrame { get; private set; }

		public virtual void Repaint(float y, float width, int siblingIndex)
		{
			Rect position = holder.rect;
			position.y = y;
			position.x = 0;
			position.width = width;
			// The row is pinned to x 0 and stretched to the given width, and the holder keeps its
			// current height.
			holder.setPositionAndSize(position);
			
			transform.SetSiblingIndex(siblingIndex);
			
			if ( styleController != null )
			{
				styleController.RefreshStyle();
			}

			// Example: sibling 3 titled Walls is named 3.Walls.
			name = $"{siblingIndex}.{Title}";
			WasRenderedInFrame = Time.renderedFrameCount;
		}
	}



	public class ColorRadioGroupItem : RadioGroupItem
	{
		[SerializeField]
		private Element colorElement;

		public Color ColorValue
		{
			get => colorElement.backgroundColor;
			set => colorElement.backgroundColor = value;
		}
	}

	public class ElementRadioGroupItem : RadioGroupItem
	{
		[SerializeField]
		private Element element;

		public Texture2D Texture => element.Style.normal.background;
	}




	public sealed class NamedRadioGroup : BaseDynamicRadioGroup<INamed, NamedRadioGroupItem>
	{
		#region Nested types 
		public class NodeSearchRequest : SearchRequest<INamed>
		{
			public override bool MatchFilter(INamed item)
			{
				// An inactive search matches everything; an active one rejects a null item or a
				// null title before trying the regex.
				if( IsActive == false)
				{
					return true;
				}
				if( item?.Title != null 
				    && wildcardRegex.IsMatch(item.Title)
				    )
				{
					return true;
				}

				return false;
			}
			public NodeSearchRequest(SimpleFilterViewImpl view, int orderId = 0):
				base(view, orderId)
			{ }
		}
		#endregion
	}

	public class NamedRadioGroupItem : BaseDynamicRadioGroupItem<INamed>
	{
		protected override void Awake()
		{
			base.Awake();
			holder.TitleChanged += value => {OnTitleWasChanged?.Invoke(value);};
		}
		public event Action<string> OnTitleWasChanged;

		public override void Repaint(INamed model)
		{
			// A null model sets the title to null.
			string title = model?.Title;
			holder.Title = title;
		}
	}
	[RequireComponent(typeof(Area))]
	public sealed class RadioGroup : BaseRadioGroup<long>
	{
		[SerializeField]
		private bool ControlsItemsSelectedState = true;
		[SerializeField]
		private bool IsSelectItemOnClick = true;

		[SerializeField] private RadioGroupItem[] items;

		public RadioGroupItem GetView(long id)
		{
			if (items == null || items.Length == 0)
			{
				return null;
			}

			// A linear scan returns the first item with the id, so with duplicate ids the later
			// items are never returned; the result is null when nothing matches.
			foreach (var item in items)
			{
				if (item.Id == id)
				{
					return item;
				}
			}

			return null;
		}

		public RadioGroupItem SelectedItemView => GetView(SelectedItem);


		protected override void RefreshImpl()
		{
			if (items == null)
			{
				return;
			}

			// When this is off, items keep whatever toggle state they already have.
			if( !ControlsItemsSelectedState)
			{
				return;
			}

			foreach (var item in items)
			{
				if( item != null)
				{
					item.Selected = item.Id == SelectedItem;
				}
			}
		}

		protected override void Start()
		{
			base.Start();
			InitializeItems();
		}

		private void InitializeItems()
		{
			if (items == null)
			{
				return;
			}

			foreach (var item in items)
			{
				Initialize(item);
			}

			// One refresh after every item is initialized brings the toggles in line with
			// SelectedItem.
			FireRefreshRequest();
		}
		
		
		protected override void OnActionHandler(long model)
		{
			// Base handling runs first; then, if IsSelectItemOnClick is set, the clicked id
			// becomes the selection.
			base.OnActionHandler(model);
			if( IsSelectItemOnClick)
			{
				SelectedItem = model;
			}
		}

	}

	public class RadioGroupItem : BaseRadioGroupItem<long>
	{
		[SerializeField]
		private long _index = -1;

		public long Id => _index;

		public override long Model
		{
			get => _index;
			set => _index = value;
		}

		protected override void Awake()
		{
			base.Awake();
			holder.TitleChanged += value => { OnTitleWasChanged?.Invoke(value); };
		}

		public override void Repaint(long model)
		{
		}

		public event Action<string> OnTitleWasChanged;
	}

}
