/*
 * Builds the revision history of a cloud project. Build fetches the project's revisions, turns
 * each into RawData and asks the panel to create a model for each entry. It keeps the model with
 * the highest revision number as the latest, then has the panel reorder, center the current
 * revision and refresh. BuildStarted and BuildStoped bracket the work, and Connect, run from
 * Start, ties build activation to the panel's progress indicator.
 */
namespace ui.screens.revisions
{
    using System.Collections.Generic;
    using amazon.lib;
    using UnityEngine;
    using RevisionControl = amazon.lib.RevisionControl;

    [RequireComponent(typeof(RevisionsHistoryPanel))]
    public sealed class RevisionsHistoryListBuilder : ListBuilder
    {
        public IProjectRevisionContext Context
        {
            get
            {
                return Controller.Context;
            }
        }

        /// <summary>
        /// Set in Awake from the required RevisionsHistoryPanel on the same object. Context reads
        /// through it, so Build must not run before Awake.
        /// </summary>
        private RevisionsHistoryPanel Controller;

        private void Awake()
        {
            Controller = GetComponent<RevisionsHistoryPanel>();
        }

        private void Start()
        {
            Connect();
        }

        public override void Connect()
        {
            BuildActivated += activated =>
            {
                if (activated == true)
                    Controller.ActivateProgressIndicator();
                else
                    Controller.DeactivateProgressIndicator();
            };
        }

        public override void Disconnect()
        {

        }

        /// <summary>
        /// A single list reused by every build. ParseRevisionList clears it and returns the same
        /// instance.
        /// </summary>
        IList<RevisionModel.RawData> rawData = new List<RevisionModel.RawData>(10);

        public override void Build()
        {
            // Without a context, or for a non-cloud project, Build returns before BuildStarted, so
            // the indicator never shows.
            if (Context == null || !Context.IsCloud)
                return;

            Debug.Log($"It's going to revisions history building for: {Context.Title}, id: {Context.Id}");

            base.BuildStarted();

            ResultInfo resInfo = new ResultInfo();
            var revisions_list = RevisionControl.Prj4_GetListRevisions(Context.Id, out resInfo);
            // On failure the error is logged and the build is stopped. The panel's models and
            // latest revision are left as they were.
            if (resInfo.res != Result.eSuccess)
            {
                Debug.LogError($"GetListRevisions error:\n\n result: {resInfo.res}\n info: {resInfo.info}\n ex: {resInfo.ex}");
                base.BuildStoped();
                return;
            }

            RevisionModel latestRevision = null;
            var parsedData = ParseRevisionList(revisions_list);
            for (int i = 0; i < parsedData.Count; i++)
            {
                var rawData = parsedData[i];
                var revisionModel = Controller.CreateRevisionModel(rawData);
                if (revisionModel != null)
                {
                    // Models the panel declines, which come back null, are skipped. Because of <=,
                    // a tie keeps the later entry: with numbers 3, 7, 7, the second 7 becomes the
                    // latest.
                    if (latestRevision == null || latestRevision.Revision <= revisionModel.Revision)
                    {
                        latestRevision = revisionModel;
                    }
                }
            }
            Controller.LatestRevision = latestRevision;

            Controller.ReorderElements();

            Controller.CenterTheElement(Controller.CurrentRevision);
            
            Controller.Refresh();
            
            base.BuildStoped();
        }

        public override void CancelBuilding()
        {
        }

        private IList<RevisionModel.RawData> ParseRevisionList(List<RevisionControl.Prj4_Revision> revisions_list)
        {
            rawData.Clear();
            // A null revision list yields an empty list, so Build then creates no models and sets
            // the latest revision to null.
            if (revisions_list == null)
            {
                return rawData;
            }
            string log = "---- revisions raw data:";
            foreach (var revision in revisions_list)
            {
                var x = revision;
                log += "\n #" + x.number + ", author: " + x.author + ", date: " + x.created + ", version: " + x.project_version;
                var rawdata = new RevisionModel.RawData()
                {
                    Revision = x.number,
                    Author = x.author,
                    Date = x.created,
                    Version = x.project_version,
                };
                rawData.Add(rawdata);
            }
            Debug.Log(log);
            return rawData;
        }
    }
}
