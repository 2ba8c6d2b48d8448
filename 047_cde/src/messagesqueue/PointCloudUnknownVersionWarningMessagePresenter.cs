/*
 * Presents a warning about an unrecognized point cloud version, with the version taken from the
 * message placed into the localized label and scene opening given as the source.
 */
using aux;

namespace messagesqueue
{
    public class PointCloudUnknownVersionWarningMessagePresenter<VIEW> : BaseMessagePresenter<PointCloudUnknownVersionWarningMessage, VIEW> where VIEW : class, IBaseMessageView
    {
        public PointCloudUnknownVersionWarningMessagePresenter(PointCloudUnknownVersionWarningMessage data, VIEW prefab) : base(data, prefab) { }

        protected override string GetLabelText()
        {
            // The message's Version fills the first placeholder of the localized template.
            return string.Format(UserText.UnknownPointcloudVersion, data.Version);
        }

        protected override string GetSourceText()
        {
            return UserText.OpeningScene;
        }
    }
}
