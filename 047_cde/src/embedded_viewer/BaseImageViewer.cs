/*
 * Image viewer base that adds revision double-click and refresh handling. A double-click selects
 * that revision and reopens the item without reloading the revision table. Refresh reopens the
 * item and reloads the table.
 */
using loader;
using RevisionStory;
using aux;

namespace embedded_viewer
{
    public abstract class BaseImageViewer : BaseViewer<IImageViewerItem>
    {
        protected BaseImageViewer(IImageViewerItem item, IRevisionStoryTable revisions, bool tryOpenRevisionsPanel = false) : base(item, revisions, tryOpenRevisionsPanel)
        {
            // The refresh button is wired only when CreateNN yields a non-null wrapper for the
            // item.
            var toLastVersion = GeneralHelper.CreateNN(item.CanSelectLastVersion());

            if (toLastVersion is not null)
            {
                toolbarConnection.refresh = new IconButtonConnection(() => HandleRefresh(toLastVersion.Value));
            }
        }

        protected override void Revisions_OnRevisionDoubleClicked(NN<IRevision> clickedRevision)
        {
            NN<IRevisionItem> revItem = clickedRevision.nn.GetRevisionItem();

            item.SelectRevision(revItem);
            OpenItem(false, Operation.RevisionDoubleClick);
        }

        protected void HandleRefresh(NN<ICanSelectMyLastVersion> toLastVersion)
        {
            // The view moves to the last version only when the current one is known to be latest.
            // When the value is false or still unknown (null), the chosen older revision is kept
            // and simply reloaded.
            var val = item.IsLatestVersionProp().Value;
            if (val.HasValue && val.Value)
            {
                toLastVersion.nn.SelectLastVersion();
            }

            OpenItem(true, Operation.Refresh);
        }
    }
}
