/*
 * Redraws plain markups by handing the shared Refresh a populate callback that converts each raw
 * entry into a drawable markup and adds it; a null list adds nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace markup
{
	public class RegularMarkupsView : MarkupShapeDrawer<IDrawbleMarkup>
	{
		public void Refresh(List<IRawData> markupsList, IVectorTexureView sheetDrawer, Rect rect, Rect? customVectorDocumentViewportUIRect)
		{
			Action populate = () => {
				if (markupsList != null) {
					foreach (var r in markupsList) {
						var drawbleMarkup = r.GetDrawbleMarkup();
						AddMarkup(drawbleMarkup);
					}
				}
			};

			Refresh(populate, sheetDrawer, rect, customVectorDocumentViewportUIRect);
		}
	}
}
