// Written from its callers (RevisionsHistoryListBuilder, RevisionsHistoryPanel, GalleryElemetsBuilder /
// ProjectsBuilder, GalleryScreen): a component that fills a list view. Build starts a build; BuildActivated
// tells the screen when a build runs (true) and ends (false), so it can show its progress indicator.
// AsynchronousListBuilder runs the build as a task (BuildWorker, set by BuildInternal) and ends it when the
// task does; a cancelled build ends without telling.
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace ui.screens
{
    public abstract class ListBuilder : MonoBehaviour
    {
        public event Action<bool> BuildActivated;

        public virtual void Connect()
        {
        }

        public virtual void Disconnect()
        {
        }

        public abstract void Build();

        public virtual void CancelBuilding()
        {
        }

        protected void BuildStarted()
        {
            BuildActivated?.Invoke(true);
        }

        protected void BuildStoped()
        {
            BuildActivated?.Invoke(false);
        }
    }

    public abstract class AsynchronousListBuilder : ListBuilder
    {
        protected Task BuildWorker { get; set; }

        protected abstract void BuildInternal();

        public override async void Build()
        {
            BuildStarted();
            BuildInternal();
            var worker = BuildWorker;
            if (worker == null)
            {
                BuildStoped();
                return;
            }
            try
            {
                await worker;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            // A build cancelled or replaced meanwhile does not end the newer one.
            if (BuildWorker == worker)
            {
                BuildWorker = null;
                BuildStoped();
            }
        }

        public override void CancelBuilding()
        {
            BuildWorker = null;
        }
    }
}
