/*
 * Orders names by handing each string pair to a natural-order comparer, with one shared instance
 * exposed through a singleton helper.
 */
using System.Collections.Generic;

namespace cde.util
{
    public class NameComparer : IComparer<string>
    {
        public static NameComparer Instance { get { return aux.LSingleton<NameComparer>.Instance; } }
        private aux.NaturalOrderComparer noComparer;

        public NameComparer()
        {
            noComparer = new aux.NaturalOrderComparer();
        }

        public int Compare(string x, string y)
        {
            return noComparer.Compare(x, y);
        }
    }
}
