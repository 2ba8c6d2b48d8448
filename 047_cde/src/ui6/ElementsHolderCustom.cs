/*
 * Exposes a read-only list of custom-height drawables through the element-holder interfaces. It
 * keeps the list reference rather than a copy, so Count and Get reflect later changes to that
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ui6
{
    public class ElementsHolderCustom<M>: IElementsHolderCustom, IElementsHolderGeneric<IDrawableCustomHeight> where M: IDrawableCustomHeight
    {
        private readonly IReadOnlyList<M> elements;
        
        public ElementsHolderCustom(IReadOnlyList<M> elements)
        {
            this.elements = elements;
        }
        
        public int Count => elements.Count;
        
        public IDrawableCustomHeight Get(int i)
        {
            return elements[i];
        }
    }
}
