/*
 * Inspector-serialized set of message view prefabs that also acts as the factory for message
 * presenters. InitPools registers a pool per prefab with ElementsPool. Each Create method wraps
 * one message in a presenter that is typed by the view it uses, and hands it the matching prefab.
 * Sync, marker error and Procore detach messages get their own views, and every other message type
 * here shares the simple message view.
 */
using System;
using UnityEngine;

namespace messagesqueue
{
    [Serializable]
    public sealed class MessagePresenterPrefabs : IFacotry
    {
        [SerializeField] private SimpleMessageView simpleMessagePrefab;
        [SerializeField] private MarkerErrorMessageView markerErrorMessagePrefab;
        [SerializeField] private ProcoreDetachErrorAggregateView procoreAttachStateErrorAggregatePrefab;
        [SerializeField] private SyncMessageView syncMessageViewPrefab;

        /// <summary>
        /// All four serialized prefabs are registered, including the simple one that seven message
        /// types share.
        /// </summary>
        public void InitPools()
        {
            ElementsPool.CreatePool(simpleMessagePrefab, 0);
            ElementsPool.CreatePool(markerErrorMessagePrefab, 0);
            ElementsPool.CreatePool(syncMessageViewPrefab, 0);
            ElementsPool.CreatePool(procoreAttachStateErrorAggregatePrefab, 0);
        }

        /// <summary>
        /// The first three creators are explicit IFacotry implementations, so they are reachable
        /// only through an IFacotry reference, not on this class directly.
        /// </summary>
        IMessagePresenter IFacotry.CreateSyncMessage(SyncMessage msg)
        {
            return new SyncMessagePresenter<SyncMessageView>(msg, syncMessageViewPrefab);
        }

        IMessagePresenter IFacotry.CreateMarkerErrorMessage(MarkerErrorMessage msg)
        {
            return new MarkerErrorMessagePresenter<MarkerErrorMessageView>(msg, markerErrorMessagePrefab);
        }

        IMessagePresenter IFacotry.CreateProcoreDetachErrorMessage(ProcoreDetachErrorAggregate msg)
        {
            return new ProcoreDetachErrorAggregatePresenter<ProcoreDetachErrorAggregateView>(msg, procoreAttachStateErrorAggregatePrefab);
        }

        /// <summary>
        /// This and the following creators all pass simpleMessagePrefab; only the presenter type
        /// changes with the message type.
        /// </summary>
        public IMessagePresenter CreateIssueBCFImportErrorMessage(IssueBCFImportErrorMessage msg)
        {
            return new IssueBCFImportErrorMessagePresenter<SimpleMessageView>(msg, simpleMessagePrefab);
        }

        public IMessagePresenter CreateBoxFolderConnectErrorMessage(BoxFolderConnectErrorMessage msg)
        {
            return new BoxFolderConnectErrorMessagePresenter<SimpleMessageView>(msg, simpleMessagePrefab);
        }

        public IMessagePresenter CreateCDESearchInSubfoldersErrorMessage(CDESearchInSubfoldersErrorMessage msg)
        {
            return new CDESearchInSubfoldersErrorMessagePresenter<SimpleMessageView>(msg, simpleMessagePrefab);
        }

        public IMessagePresenter CreatePointCloudUnknownVersionWarningMessage(PointCloudUnknownVersionWarningMessage msg)
        {
            return new PointCloudUnknownVersionWarningMessagePresenter<SimpleMessageView>(msg, simpleMessagePrefab);
        }

        public IMessagePresenter CreatePointCloudOldFormatMessage(PointCloudOldFormatMessage msge)
        {
            return new PointCloudOldFormatMessagePresenter<SimpleMessageView>(msge, simpleMessagePrefab);
        }

        public IMessagePresenter CreateScenesFarFromEachOtherMessage(ScenesFarFromEachOtherMessage msg)
        {
            return new ScenesFarFromEachOtherMessagePresenter<SimpleMessageView>(msg, simpleMessagePrefab);
        }

        public IMessagePresenter CreateSceneTextureLoadSkipMessage(SceneTextureLoadSkipMessage msg)
        {
            return new SceneTextureLoadSkipMessagePresenter<SimpleMessageView>(msg, simpleMessagePrefab);
        }
    }
}
