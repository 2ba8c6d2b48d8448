
/*
 * A mode that history can drive: it deletes a given markup, or adds raw markup data at an index,
 * and refreshes its inspector.
 */
namespace markup.create
{
    public interface ISupportHistoryMode : IRefreshInspector
    {
        void HistoryDeleteMarkup(IEditableMarkup shape);
        void HistoryAddMarkup(RawVimMarkupData newMarkup, int markupIndex);
    }
}
