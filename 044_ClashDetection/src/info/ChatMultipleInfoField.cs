/*
 * Counts how many issues in a shared holder allow comment creation, and shows or clears a chat
 * message view to match. It also copies chat text and attachments to and from a multi-edit
 * open-data container. The count is recomputed each time the holder signals a list update. The
 * view arrives later through Refresh, and view updates are skipped until then. GetCurrentData,
 * Clear, SaveDataToContainer and RefreshDataFromContainer dereference the view directly, so they
 * need Refresh to have run first.
 */
using System.Linq;
using issue;
using ralveto;

namespace info
{
    public class ChatMultipleInfoField : IMultiEditIssueOpenDataHandler
    {
        private IssuesHolder holder;
        private bool hasData;

        private ChatMessageInfoView view;
        
        public bool HasAnyData => view?.View.HasAnyData ?? false;
        
        public int AllIssues => holder.list.Count;
        public int AvailableToSend { get; private set; }
        
        public ChatMultipleInfoField(IssuesHolder holder)
        {
            this.holder = holder;

            // Subscribing before the first call keeps AvailableToSend in step with later list
            // changes, while the immediate call covers the list as it stands now.
            holder.OnListUpdated += RefreshHasData;
            RefreshHasData();
        }

        public void Refresh(InfoElements6 ge)
        {
            view = ge.chatMessageView;
            RefreshView();
        }

        public ChatData GetCurrentData()
        {
            return view.View.GetCurrentData();
        }
        
        public void Clear(bool dispose)
        {
            view.View.Clear(dispose);
        }
        
        private void RefreshHasData()
        {
            // Only issues whose marker data enables the comment-creation operation count; for
            // example 5 issues with 3 enabled give AvailableToSend 3 and hasData true.
            AvailableToSend = holder.list.Count(CanSendMessageToIssue);
            hasData = AvailableToSend > 0;
            
            RefreshView();
        }

        private void RefreshView()
        {
            if (view == null)
            {
                return;
            }
            
            if (hasData)
            {
                view.Show();
            }
            else
            {
                view.Clear();
            }
        }

        public bool CanSendMessageToIssue(MarkerComponent issue)
        {
            return MarkersHelperShared.IsEnabled(vim.Marker.OP.CreateComment, issue.data);
        }
        
        public void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
            dataContainer.ChatData = view.View.GetCurrentData();
        }
        
        public void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
            // Clearing with true first means the view ends up with exactly the container's
            // attachments and text, not a merge with earlier input.
            view.View.Clear(true);
            if (dataContainer.ChatData.attaches != null)
            {
                foreach (var attach in dataContainer.ChatData.attaches)
                {
                    view.View.AddAttach(attach);
                }
            }
            view.View.SetText(dataContainer.ChatData.text);
        }
    }
}
