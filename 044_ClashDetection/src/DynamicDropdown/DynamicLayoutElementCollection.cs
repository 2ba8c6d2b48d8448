/*
 * Mutable list of drawables for one dropdown section, also exposed as an enumerable to satisfy
 * IDrawablesCollection.
 */
using System.Collections.Generic;
using ui6;

namespace DynamicDropdown
{
    public class DynamicLayoutElementCollection : IDrawablesCollection
    {
        public IEnumerable<IDrawableCustomHeight> DrawablesEnumerator => Drawables;
        public List<IDrawableCustomHeight> Drawables { get; set; } = new List<IDrawableCustomHeight>();
    }
}
