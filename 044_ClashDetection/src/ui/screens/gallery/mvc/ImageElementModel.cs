/*
 * Gallery model for an image item whose id, title and date come from an IGalleryData descriptor.
 * It keeps selection and highlight as flags in VisualState, and subclasses supply the export. A
 * click on a spawned view's select control toggles selection through the controller, which owns
 * the selected set.
 */
using System.Collections.Generic;
using amazon.lib;
using aux;
using application.logic;
using UnityEngine;

namespace ui.screens.gallery.mvc
{
	public abstract class ImageElementModel : GalleryElementModel
	{
		private IGalleryData _descriptor;

		public abstract void Export();

		public abstract IEnumerable<float> Export(string path);

		public virtual IGalleryData Descriptor
		{
			get => _descriptor;
			// Id, Title and ModificationDate are copied again only when a different descriptor is
			// assigned, and the date is taken from DateCreated.
			set
			{
				if (_descriptor == value) return;
				_descriptor = value;

				Id = _descriptor.Id;
				Title = _descriptor.Title;

				ModificationDate = Descriptor.DateCreated;
			}
		}

		public ImageElementModel(IGalleryData data, GalleryScrollView _controller, GalleryElementView _viewPrefab) : base(_controller, _viewPrefab)
		{
			Descriptor = data;

			if (IsSelectable) VisualState |= VisualStateEnum.Selectable;
		}
		
		public override bool IsSelectable => true;

		public override void Select()
		{
			VisualState |= VisualStateEnum.Selected;
		}

		public override void Unselect()
		{
			VisualState &= ~VisualStateEnum.Selected;
		}

		public override void Highlight()
		{
			VisualState |= VisualStateEnum.Highlighted;
		}

		public override void Unhighlight()
		{
			VisualState &= ~VisualStateEnum.Highlighted;
		}

		protected override GalleryElementView Spawn()
		{
			var view = base.Spawn() as ImageElementView;

			view.OnSelectWasClicked += SelectHandler;

			return view;
		}

		/// <summary>
		/// The toggle goes through the controller instead of flipping the flag here, so the
		/// controller's selected list stays in step with the flag.
		/// </summary>
		private void SelectHandler()
		{
			if (VisualState.HasInt(VisualStateEnum.Selected))
			{
				Controller.UnSelectItem(this);
			}
			else
			{
				Controller.SelectItem(this);
			}
		}

		protected float ExportingProgress { get; set; }
	}
}
