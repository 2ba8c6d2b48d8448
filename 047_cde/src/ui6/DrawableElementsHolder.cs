/*
 * Exposes a list of drawable items by count and index; the list reference is kept, so later
 * changes to it show through.
 */
using System.Collections.Generic;

namespace ui6
{
	public class DrawableElementsHolder<M>: IDrawableElementsHolder where M: IDrawable
	{
		readonly List<M> elements;
		public DrawableElementsHolder(List<M> elements) => this.elements = elements;

		public int Count => elements.Count;
        public IDrawable Get(int i) => elements[i];
	}
}
