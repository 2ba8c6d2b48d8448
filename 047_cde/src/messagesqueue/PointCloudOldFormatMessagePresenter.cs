/*
 * Presents an old-format point cloud message with fixed localized text: the label warns about the
 * old format and the source names scene opening, so nothing is read from the message data.
 */
using aux;

namespace messagesqueue
{
    public class PointCloudOldFormatMessagePresenter<VIEW> : BaseMessagePresenter<PointCloudOldFormatMessage, VIEW> where VIEW : class, IBaseMessageView
    {
        public PointCloudOldFormatMessagePresenter(PointCloudOldFormatMessage data, VIEW prefab) : base(data, prefab) { }

        protected override string GetLabelText()
        {
            return UserText.OldPointcloudFormat;
        }

        protected override string GetSourceText()
        {
            return UserText.OpeningScene;
        }
    }
}
