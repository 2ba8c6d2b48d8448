/*
 * Pairs an integer index with a list of items of type T in one value.
 */
namespace SelInspector
{
    public struct DataChunk<T>
    {
        public int Index;
        public System.Collections.Generic.List<T> Datas;

        public DataChunk(int index, System.Collections.Generic.List<T> datas)
        {
            Index = index;
            Datas = datas;
        }
    }
}
