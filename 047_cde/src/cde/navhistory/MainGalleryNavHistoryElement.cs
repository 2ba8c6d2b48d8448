/*
 * History entry that stores how the main gallery was opened and replays it through the opener; two
 * entries match when their open data match.
 */
using cde.maingallery;

namespace cde.navhistory {

    public class MainGalleryNavHistoryElement : INavHistoryElement {

        private BaseOpenData openData;

        public MainGalleryNavHistoryElement(BaseOpenData openData) {
            // Stored without a selection, so entries that differ only in their selected item
            // compare as the same.
            this.openData = openData.CloneWithSelection(null);
        }

        public void OpenIn(INavHistoryElementOpener opener) {
            opener.ShowMainGallery(openData);
        }

        public bool IsSame(INavHistoryElement otherElement) {
            MainGalleryNavHistoryElement typedOtherElement = otherElement as MainGalleryNavHistoryElement;
            if (typedOtherElement == null) {
                return false;
            }
            return openData.IsSame(typedOtherElement.openData);
        }
    }
}
