/*
 * Base model for one gallery tile. It holds id, title, dates, order and a flags-based visual
 * state, and creates a pooled GalleryElementView under the GalleryScrollView. Repaint creates the
 * view on first use, starts loading the preview and pushes position, title, texture and state to
 * it; Release unloads the content and recycles the view. While a view is attached, title and
 * visual-state changes and preview changes reach it through events. Preview loading moves through
 * UNLOADED, LOADING and LOADED, and each change of state triggers Controller.Refresh(true).
 */
namespace ui.screens.gallery.mvc
{
	using System;
	using UnityEngine;
	using System.Threading.Tasks;
	using iGUI;
	using aux;

	public abstract class GalleryElementModel
	{

		//////////
		/// Navigation
		//////////
		public abstract bool IsSelectable { get; }
		public abstract void Select();
		public abstract void Unselect();
		/// <summary>
		/// Spawn binds this to the view's double-click.
		/// </summary>
		public abstract void Action();
		public abstract Task<bool> Delete();
		public abstract void Highlight();
		public abstract void Unhighlight();
		/// <summary>
		/// LoadContent passes OnTextureLoaded as answer. An answer that arrives after UnloadContent
		/// finds UNLOADED, and its texture is released with UnUse.
		/// </summary>
		protected abstract void RequestPreview(Action<Texture> answer);
		private string _id;

		public virtual string Id
		{
			get { return _id; }
			protected set
			{
				if (_id == value)
					return;
				_id = value;
				FierOnDataChanged(ChangesEnum.Id);
			}
		}

		private string _title;

		public virtual string Title
		{
			get
			{
				return _title;
			}
			protected set
			{
				if (_title == value)
					return;
				_title = value;
				FierOnDataChanged(ChangesEnum.Title);
			}
		}

		private DateTime _modificationDate;

		/// <summary>
		/// Unlike Id, Title and VisualState, changes to this and to Order raise no event, so an
		/// attached view sees them only on the next Repaint.
		/// </summary>
		public virtual DateTime ModificationDate
		{
			get
			{
				return _modificationDate;
			}
			protected set
			{
				if (_modificationDate == value)
					return;
				_modificationDate = value;
			}
		}

		private int _order = 0;
		public virtual int Order
		{
			get
			{
				return _order;
			}
			set
			{
				if (_order == value)
					return;
				_order = value;
			}
		}

		public event Action<ChangesEnum> OnDataWasChanged;
		protected void FierOnDataChanged(ChangesEnum changes)
		{
			// Notifications with ChangesEnum.None are dropped.
			if (OnDataWasChanged != null && changes != ChangesEnum.None)
			{
				OnDataWasChanged(changes);
			}
		}

		[Flags]
		public enum ChangesEnum
		{
			None = 0,

			Id = 1 << 0,
			Title = 1 << 1,
			ModificationDate = 1 << 2,
			Order = 1 << 3,
			VisualState = 1 << 4,
			Kind = 1 << 5,
		}

		private VisualStateEnum _visualState;

		public VisualStateEnum VisualState
		{
			get
			{
				return _visualState;
			}
			set
			{
				if (_visualState == value)
					return;
				_visualState = value;
				FierOnDataChanged(ChangesEnum.VisualState);
			}
		}

		[Flags]
		public enum VisualStateEnum
		{
			None = 0,

			Highlighted = 1 << 0,
			InSelecionMode = 1 << 1,
			Selectable = 1 << 2,
			Selected = 1 << 3,
		}

		//////////
		/// MVC
		//////////
		private GalleryScrollView _controller;

		public GalleryElementModel(GalleryScrollView _controller, GalleryElementView _viewPrefab)
		{
			Controller = _controller;
			viewPrefab = _viewPrefab;
		}
		public GalleryScrollView Controller
		{
			get
			{
				return _controller;
			}
			protected set
			{
				if (_controller == value)
					return;
				_controller = value;
			}
		}

		private GalleryElementView _view;

		/// <summary>
		/// The view is attached before LoadContent. A preview that answers synchronously then
		/// reaches it through OnPreviewTextureWasChanged, and Refresh(PreviewTexture) covers a
		/// preview that was already loaded.
		/// </summary>
		public virtual void Repaint(float x, float y)
		{
			if (View == null)
				View = Spawn();
			LoadContent();
			View.Refresh(x, y, Order);
			View.Refresh(Title);
			View.Refresh(PreviewTexture);
			View.Refresh(VisualState);
		}

		public virtual void Release()
		{
			UnloadContent();
			View = null;
		}

		/// <summary>
		/// Only Title and VisualState changes are pushed to the view. An Id change is not shown
		/// until the next Repaint.
		/// </summary>
		public virtual void OnDataWasChangedHandler(ChangesEnum changes)
		{
			if (View == null)
				return;
			if (changes.HasInt(ChangesEnum.Title))
				View.Refresh(Title);
			if (changes.HasInt(ChangesEnum.VisualState))
				View.Refresh(VisualState);
		}

		public GalleryElementView View
		{
			get
			{
				return _view;
			}
			// The old view is unhooked before Reset and Recycle so the pool gets it free of this
			// model. Change handlers are subscribed only while a view is attached.
			protected set
			{
				if (_view == value)
					return;
				if (_view != null)
				{
					OnPreviewTextureWasChanged -= _view.Refresh;
					OnDataWasChanged -= OnDataWasChangedHandler;
					_view.Reset();
					_view.Recycle(true);
				}

				_view = value;

				if (_view != null)
				{
					OnPreviewTextureWasChanged += _view.Refresh;
					OnDataWasChanged += OnDataWasChangedHandler;
				}
			}
		}
		private readonly GalleryElementView viewPrefab;

		protected virtual GalleryElementView Spawn()
		{
			var view = viewPrefab.Spawn(Controller.transform);
			view.IsVisible = true;
			// Order 7, Id "a1" and Title "Plan" give the name "0007.a1 - Plan".
			view.name = string.Format("{0:0000}.{1} - {2}", Order, Id, Title);
			view.OnWasClicked += (m) =>
			{
				// A click with any modifier does not move focus; only a plain click sets
				// FocusedItem.
				if (m != EventModifiers.None)
					return;
				Controller.FocusedItem = this;
			};
			view.OnWasDoubleClicked += Action;
			return view;
		}

		private ContentStateEnum _contentState = ContentStateEnum.UNLOADED;

		public ContentStateEnum ContentState
		{
			get
			{
				return _contentState;
			}
			protected set
			{
				if (_contentState == value)
					return;
				_contentState = value;
				Controller.Refresh(true); // обновление превью может повлиять на расчет высоты элемента(ов)
			}
		}

		private Texture _previewTexture;

		public Texture PreviewTexture
		{
			get
			{
				return _previewTexture;
			}
			protected set
			{
				if (_previewTexture == value)
					return;
				// The old texture is released with UnUse before it is replaced. Setting null
				// releases it and makes the view fall back to its default image.
				if (_previewTexture != null)
					_previewTexture.UnUse();
				_previewTexture = value;
				OnPreviewTextureWasChanged?.Invoke(_previewTexture);
			}
		}

		public event Action<Texture> OnPreviewTextureWasChanged;

		protected void LoadContent()
		{
			if (ContentState != ContentStateEnum.UNLOADED)
				return;
			ContentState = ContentStateEnum.LOADING;
			RequestPreview(OnTextureLoaded);
		}

		private void OnTextureLoaded(Texture texture)
		{
			// ContentState becomes LOADED, and triggers the controller refresh, before the texture
			// is assigned and sent to the view.
			if (ContentState == ContentStateEnum.LOADING)
			{
				ContentState = ContentStateEnum.LOADED;
				PreviewTexture = texture;
			}
			else if (ContentState == ContentStateEnum.UNLOADED)
			{
				texture.UnUse();
			}
			else
			{
				Debug.LogError(Id + " unexpected state: " + ContentState); // допустимые состония LOADING и UNLOADED
			}
		}

		protected virtual void UnloadContent()
		{
			// Switching to UNLOADED before dropping the texture makes a still-pending preview
			// answer get discarded in OnTextureLoaded.
			ContentState = ContentStateEnum.UNLOADED;
			PreviewTexture = null;
		}

		public enum ContentStateEnum
		{
			UNLOADED = 1,
			LOADING = 2,
			LOADED = 3,
		}
	}
}
