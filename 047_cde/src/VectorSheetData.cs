/// <summary>
/// Holds a page index, a page count and a rotation value, all set once by the constructor and
/// read-only to other code.
/// </summary>
public struct VectorSheetData
{
    public int pageIndex { get; private set; }
    public int pagesCount { get; private set; }
    public int rotation { get; private set; }
    public VectorSheetData(int pageIndex, int pagesCount, int rotation)
    {
        this.pageIndex = pageIndex;
        this.pagesCount = pagesCount;
        this.rotation = rotation;
    }

}
