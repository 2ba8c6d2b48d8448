/*
 * Back and forward navigation. Each history element reopens itself through an opener that offers
 * home folder and main gallery targets, and IsSame lets the history compare entries.
 */
namespace cde.navhistory;

public interface INavHistory
{
    bool CanGoBack { get; }
    bool CanGoForward { get; }

    void GoBack();
    void GoForward();
}

public interface INavHistoryElement
{
    void OpenIn(INavHistoryElementOpener opener);
    bool IsSame(INavHistoryElement otherElement);
}

public interface INavHistoryElementOpener
{
    void ShowHomeFolder(cde.homefolder.HomeOpenData openData);
    void ShowMainGallery(cde.maingallery.BaseOpenData openData);
}
