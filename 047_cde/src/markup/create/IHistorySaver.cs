/*
 * Records history entries: for one markup or a list of them the caller passes a callback that
 * builds the entry from a HistoryOverView and indices, while crop-area entries are passed in
 * ready-made.
 */
using System.Collections.Generic;

namespace markup.create
{
    public interface IHistorySaver
    {
        void SaveMarkupHistoryElem(IEditableMarkup markup, System.Func<HistoryOverView, int, MarkupsHistory.MarkupHistoryElem> act);
        /// <summary>
        /// reverseElements defaults to false; the list callback receives two indices, markupIndex
        /// and arrayIndex, where the single-markup callback gets one int.
        /// </summary>
        void SaveMarkupsHistoryElem(List<IEditableMarkup> markups, SaveMarkupsHistoryElemDelegate act, bool reverseElements = false);

        void SaveCropAreaHistoryElement(MarkupsHistory.CropAreaHistoryElem elem);

        public delegate MarkupsHistory.MarkupHistoryElem SaveMarkupsHistoryElemDelegate(HistoryOverView historyView, int markupIndex, int arrayIndex);
    }
}
