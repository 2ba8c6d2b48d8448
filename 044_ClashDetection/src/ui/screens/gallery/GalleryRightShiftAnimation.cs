/*
 * Animates the right margin of the holding element between expandedMargin and collapsedMargine
 * through Animatable. SetFrom writes the start margin directly, and updates during the animation
 * go to updateMargin. SetTarget applies the final margin with setMargin and then calls
 * controller.Refresh(false). Switching to any screen other than the sheets gallery resets the
 * animation to its expanded side; modal and message boxes are ignored.
 */
using ui.screens.gallery.mvc;
namespace ui.screens.gallery
{
	using UnityEngine;
	using ui.common;
	using application.logic;

	public sealed class GalleryRightShiftAnimation : Animatable
	{
		[SerializeField]
		private bool _collapsed = false;

		[SerializeField]
		private int expandedMargin;

		[SerializeField]
		private int collapsedMargine;

		[SerializeField]
		private GalleryScrollView controller;

		protected override bool HideInOriginalState => false;

		protected override bool _originalState
		{
			get
			{
				return _collapsed;
			}
			set
			{
				_collapsed = value;
			}
		}

		public bool Collapsed
		{
			get
			{
				return OriginalState;
			}
			set
			{
				OriginalState = value;
			}
		}

		/// <summary>
		/// From and Target swap on Collapsed, so collapsing animates from expandedMargin to
		/// collapsedMargine.
		/// </summary>
		private int FromMargin => Collapsed ? expandedMargin : collapsedMargine;

		private int TargetMargin => !Collapsed ? expandedMargin : collapsedMargine;

		protected override object From => FromMargin;

		protected override object Target => TargetMargin;

		protected override void SetFrom()
		{
			updateMargin(FromMargin);
		}

		protected override void SetTarget()
		{
			Holder.setMargin(makeRectOffset(TargetMargin));
			controller.Refresh(false);
		}

		private void updateMargin(int margin)
		{
			Holder.margin.right = margin;
		}

		/// <summary>
		/// A single static RectOffset is shared by all instances. Only its right side is ever
		/// written, so the offset passed to setMargin keeps zero left, top and bottom.
		/// </summary>
		private static RectOffset _tmpRectOffset = new RectOffset();
		private RectOffset makeRectOffset(int right)
		{
			_tmpRectOffset.right = right;
			return _tmpRectOffset;
		}

		protected override void Awake()
		{
			base.Awake();
			// This string must stay equal to the method name updateMargin.
			onUpdateName = "updateMargin";
		}

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			// Modal and message boxes leave the current state alone. Any other screen except
			// SHEETS_GALLERY_SCREEN sets Collapsed to false, which targets expandedMargin.
			if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX)
				return;
			if (to != ScreensEnum.SHEETS_GALLERY_SCREEN)
			{
				Collapsed = false;
			}
		}
	}
}
