/*
 * Builds a presenter for each message type, one Create method per type, each returning an
 * IMessagePresenter. IMessage.CreateQueueViewPresenter is given this factory, so each message can
 * call the method for its own type. Adding a message type means adding a method here, which every
 * implementer must then provide.
 */
namespace messagesqueue
{
    public interface IFacotry
    {
        IMessagePresenter CreateSyncMessage(SyncMessage                               msg);
        IMessagePresenter CreateMarkerErrorMessage(MarkerErrorMessage                 msg);
        IMessagePresenter CreateProcoreDetachErrorMessage(ProcoreDetachErrorAggregate msg);
        IMessagePresenter CreateIssueBCFImportErrorMessage(IssueBCFImportErrorMessage msg);
        IMessagePresenter CreateBoxFolderConnectErrorMessage(BoxFolderConnectErrorMessage msg);
        IMessagePresenter CreateCDESearchInSubfoldersErrorMessage(CDESearchInSubfoldersErrorMessage msg);
        IMessagePresenter CreatePointCloudUnknownVersionWarningMessage(PointCloudUnknownVersionWarningMessage msg);
        IMessagePresenter CreatePointCloudOldFormatMessage(PointCloudOldFormatMessage msge);
        IMessagePresenter CreateScenesFarFromEachOtherMessage(ScenesFarFromEachOtherMessage msg);
        IMessagePresenter CreateSceneTextureLoadSkipMessage(SceneTextureLoadSkipMessage msg);
    }
}
