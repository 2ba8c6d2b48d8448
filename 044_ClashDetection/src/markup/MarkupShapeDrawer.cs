/*
 * Base drawers that show rendered markup as a texture inside an image element. The element is
 * sized from the texture's pixel size divided by the viewport UI scale. Refresh and markup removal
 * both set the protected doRefreshRect flag for derived drawers to act on. The UI variant also
 * keeps a markups container enabled together with the drawer, and moves and resizes it to follow
 * the current image rect.
 */
using System;
using iGUI;
using ui.common;
using UnityEngine;

namespace markup
{
	public abstract class MarkupShapeDrawer<T> : InnerMarkupsDrawer<T>, IMarkupMouseTransformer
		where T : class, IDrawbleMarkup
	{
		[SerializeField]
		private Element img;

		[NonSerialized]
		protected bool doRefreshRect;

		public override void Refresh(Action populate, IVectorTexureView sheetDrawer, Rect? rect, Rect? customVectorDocumentViewportUIRect)
		{
			base.Refresh(populate, sheetDrawer, rect, customVectorDocumentViewportUIRect);
			doRefreshRect = true;
		}

		protected override void SetTexture(Texture2D texture)
		{
			img.Image = texture;

			if (img.Image != null) {
				// Example: a 2048-pixel-wide texture at a UiViewportScale of 2 gives a
				// 1024-unit-wide image, anchored at the origin.
				var width = texture.width / VectorDocumentProcessor.Instance.UiViewportScale;
				var height = texture.height / VectorDocumentProcessor.Instance.UiViewportScale;
				img.setPositionAndSize(new Rect(0, 0, width, height));
			}
		}

		public override bool Visible
		{
			get { return base.Visible; }

			set
			{
				base.Visible = value;
				img.setEnabled(value);
			}
		}

		public void SetMarkupsOpacity(float alpha = 1)
		{
			img.setOpacity(alpha);
		}

		protected override void RemoveMarkupAt(int index)
		{
			base.RemoveMarkupAt(index);
			doRefreshRect = true;
		}
	}

	public abstract class MarkupShapeDrawerWithUI<T> : MarkupShapeDrawer<T>
		where T : class, IDrawbleMarkup
	{
		[SerializeField]
		protected iGUIContainer markupsContainer;

		public override bool Visible
		{
			get { return base.Visible; }

			set
			{
				base.Visible = value;
				markupsContainer.setEnabled(value);
			}
		}

		protected void RefreshContainerRect()
		{
			markupsContainer.refreshRect();
		}

		protected override void HandleRectChanged(bool changedPosition, bool changedSize)
		{
			base.HandleRectChanged(changedPosition, changedSize);

			if (changedPosition) {
				var imgPos = currentImageRect.position;
				iGUIHelper.CheckPositionForSmallVaules(ref imgPos);
				markupsContainer.setPosition(imgPos);
			}

			if (changedSize) {
				// Only the size follows the image here; the position kept is whatever setPosition
				// last applied.
				markupsContainer.setPositionAndSize(new
					Rect(markupsContainer.positionAndSize.position, currentImageRect.size));
			}
		}
	}
}
