/*
 * History entry for the home folder: all such entries count as equal, and opening one shows the
 * home folder with null open data.
 */
using cde.homefolder;

namespace cde.navhistory {

    public class HomeFolderNavHistoryElement : INavHistoryElement {

        public bool IsSame(INavHistoryElement otherElement) {
            return otherElement is HomeFolderNavHistoryElement;
        }

        public void OpenIn(INavHistoryElementOpener opener) {
            opener.ShowHomeFolder(new HomeOpenData(null));
        }
    }
}
