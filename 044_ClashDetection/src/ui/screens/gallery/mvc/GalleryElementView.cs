/*
 * Base view for a gallery tile, built on a MultistateButton and a ScaleAnimation. It turns clicks
 * into OnWasClicked with key modifiers and double clicks into OnWasDoubleClicked. It shows a title
 * and preview, falling back to a default image, and runs a scale animation on Delete. Reset
 * returns it to a blank, detached state before it is pooled.
 */
namespace ui.screens.gallery.mvc
{
	using System;
	using UnityEngine;
	using iGUI;
	using ui.common;

	[RequireComponent(typeof(MultistateButton), typeof(ScaleAnimation))]
	public abstract class GalleryElementView : MonoBehaviour
	{
		[SerializeField]
		private Element titleElement;

		[SerializeField]
		private Texture defaultPreviewImage;

		[SerializeField]
		protected iGUIImage previewElement;

		private ScaleAnimation deleteAnimation;

		public event Action<EventModifiers> OnWasClicked;

		public event Action OnWasDoubleClicked;

		public float Y => Holder.positionAndSize.y;

		public float Height => Holder.positionAndSize.height;

		public bool IsVisible
		{
			get
			{
				return Holder.enabled;
			}
			set
			{
				Holder.enabled = value;
			}
		}

		protected MultistateButton Holder { get; private set; }

		protected virtual void Awake()
		{
			Holder = GetComponent<MultistateButton>();
			deleteAnimation = GetComponent<ScaleAnimation>();
			Holder.clickCallback += () => OnWasClicked?.Invoke(EventModifiers.None);
			// A plain click reports None; a click with details reports that event's modifiers.
			Holder.clickCallbackWithDetails += (e) => OnWasClicked?.Invoke(e.Modifiers);
			Holder.doubleClickCallback += () => OnWasDoubleClicked?.Invoke();
		}

		public virtual void Reset()
		{
			// The view is detached and disabled, and its click subscribers are cleared, so a
			// recycled instance starts blank and does not call the previous model.
			Holder.transform.parent = null;
			Holder.enabled = false;
			Holder.CurrentState = 0;
			Holder.order = 0;
			Holder.positionAndSize.x = 0;
			Holder.positionAndSize.y = 0;
			titleElement.Title = "non initialized";
			previewElement.image = defaultPreviewImage;
			deleteAnimation.Reset();
			OnWasClicked = null;
			OnWasDoubleClicked = null;
		}

		public virtual void Delete(Action<bool> callback)
		{

			Action<bool> unsubscriber = null;
			// The handler removes itself on first use. It always passes true to callback, whatever
			// value the animation reports.
			unsubscriber = (bool value) =>
			{
				deleteAnimation.AnimationFinished -= unsubscriber;
				callback(true);
			};
			deleteAnimation.AnimationFinished += unsubscriber;
			// Setting OriginalState to true is what starts the delete animation.
			deleteAnimation.OriginalState = true;
		}

		public void Refresh(float x, float y, int order)
		{
			Holder.positionAndSize.x = x;
			Holder.positionAndSize.y = y;
			Holder.order = order;
		}

		public virtual void Refresh(GalleryElementModel.VisualStateEnum state)
		{
			// Only the Highlighted flag is shown: button state 1 when it is set, otherwise 0.
			Holder.CurrentState = state.HasInt(GalleryElementModel.VisualStateEnum.Highlighted) ? 1 : 0;
		}

		public virtual void Refresh(Texture preview)
		{
			// A null preview shows defaultPreviewImage.
			previewElement.image = preview != null ? preview : defaultPreviewImage;
		}

		public virtual void Refresh(string title)
		{
			titleElement.Title = title;
		}
	}
}
