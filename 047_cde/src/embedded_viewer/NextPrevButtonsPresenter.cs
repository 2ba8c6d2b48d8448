/*
 * Value types filled by item containers. IndexData carries the current index and the item count.
 * NextPrevData carries whether next and previous items exist and their document names. Their
 * setters are private, so values are fixed by the constructors.
 */
namespace embedded_viewer
{
    public struct IndexData
    {
        public int index { get; private set; }
        public int count { get; private set; }
        public IndexData(int index, int count)
        {
            this.index = index;
            this.count = count;
        }    
    }
    public struct NextPrevData
    {
        public string NextName { get; private set; }
        public string PreviousName { get; private set; }
        public bool hasNext { get; private set; }
        public bool hasPrev { get; private set; }

        public NextPrevData(bool hasNext, bool hasPrev, string nextName, string previousName)
        {
            this.hasNext = hasNext;
            this.hasPrev = hasPrev;
            NextName = nextName;
            PreviousName = previousName;
        }
    }
}
