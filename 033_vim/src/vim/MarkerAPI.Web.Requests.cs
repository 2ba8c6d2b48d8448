/*
 * Base network layer whose virtual requests all answer at once with a NoConnections result and
 * empty or null data; a derived class has to override a request to get any other answer. Each
 * callback is invoked directly inside the call, and the async methods return tasks that have
 * already completed. BindTransform holds a project's offset transform, falling back to the
 * identity transform when there is no project.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using ralveto;

namespace vim
{
    public partial class  MarkerAPI
    {
        public partial class Web
        {
            /// <summary>
            /// A null answer makes this do nothing; otherwise the received settings are null.
            /// </summary>
            public virtual void MarkerWorkflowSettings(AppOp.Context ctx, string projectUuid,  Action<(amazon.lib.ResultInfo resInfo, SCustom recv)> answer)
            {
                if(answer != null)
                    answer((new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections), null));
            }
            /// <summary>
            /// In the base download below, storage is left null alongside the failure result.
            /// </summary>
            public struct DownloadProjectStorageResult
            {
                public amazon.lib.ResultInfo result;
                public byte[] storage;
            }

            /// <summary>
            /// The failure is written into op.result before the same op is handed back, so the
            /// caller reads the outcome from the op.
            /// </summary>
            public virtual void MarkerOperationExec(AppOp.Context ctx, SMarkerOperation op,  Action<SMarkerOperation> answer)
            {
                if(answer != null)
                {
                    op.result = new SMarkerOperation.Result(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections));
                    answer(op);
                }
            }

            /// <summary>
            /// Like the other operation requests here, it hands back the same op object with a
            /// NoConnections result.
            /// </summary>
            public virtual void FilterPresetsOperationExec(MarkerFilterPresetOperation op, Action<amazon.lib.ResultInfo, MarkerFilterPresetOperation> answer)
            {
                if(answer == null) return;
                answer(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections), op);
            }
            public virtual void PresetsOperationExec(AppOp.Context ctx, MarkerPresetOperation op, Action<amazon.lib.ResultInfo, MarkerPresetOperation> answer)
            {
                if(answer == null) return;
                answer(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections), op);
            }
            public virtual void SearchSetsOperationExec(MarkerSearchSetOperation op, Action<amazon.lib.ResultInfo, MarkerSearchSetOperation> answer)
            {
                if(answer == null) return;
                answer(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections), op);
            }


            /// <summary>
            /// SetResult before returning yields a completed task, so awaiting it doesn't suspend;
            /// the project, path and bytes are not read.
            /// </summary>
            public virtual Task<amazon.lib.ResultInfo> UploadProjectStorageAsync(Project project, string cloud_path, byte[] storage)
            {
                var taskCS = new TaskCompletionSource<amazon.lib.ResultInfo>();
                taskCS.SetResult(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections));
                return taskCS.Task;
            }
            /// <summary>
            /// The cancellation token is not read; the result holds NoConnections and null storage.
            /// </summary>
            public virtual Task<MarkerAPI.Web.DownloadProjectStorageResult> DownloadProjectStorageAsync(Project project, string cloud_path, System.Threading.CancellationToken cancellationToken)
            {
                var taskCS = new TaskCompletionSource<MarkerAPI.Web.DownloadProjectStorageResult>();
                taskCS.SetResult(new MarkerAPI.Web.DownloadProjectStorageResult{result = new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections)});
                return taskCS.Task;
            }
            public virtual void FavoriteAttribsOperationExec(FavoriteAttribOperation op, Action<amazon.lib.ResultInfo, FavoriteAttribOperation> answer)
            {
                if(answer == null) return;
                answer(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections), op);
            }
            public virtual void LinkPresetsOperationExec(LinkPresetOperation op, Action<amazon.lib.ResultInfo, LinkPresetOperation> answer)
            {
                if (answer == null) return;
                answer(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections), op);
            }
            public virtual void AppearSetsOperationExec(AppearSetOperation op, Action<amazon.lib.ResultInfo, AppearSetOperation> answer)
            {
                if (answer == null) return;
                answer(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections), op);
            }

            /// <summary>
            /// The team request returns an empty list, whereas the permission and tag requests
            /// below return null.
            /// </summary>
            public virtual void Request_ProjectTeam(ProjectReference projectReference, Action<amazon.lib.ResultInfo, ProjectReference, System.Collections.Generic.List<Project.TeamUser>> answer)
            {
                if(answer == null) return;
                answer(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections), projectReference, new System.Collections.Generic.List<Project.TeamUser>());
            }
            public virtual void Request_ProjectPermissions(ProjectReference projectReference, Action<amazon.lib.ResultInfo, ProjectReference, SPermissions> answer)
            {
                if(answer == null) return;
                answer(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections), projectReference, null);

            }

            public virtual void Request_ProjectTags(ProjectReference projectReference, Action<amazon.lib.ResultInfo, ProjectReference, System.Collections.Generic.List<string>> answer)
            {
                if(answer == null) return;
                answer(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections), projectReference, null);
            }

            /// <summary>
            /// The create and attach requests both return a null string with the failure.
            /// </summary>
            public virtual void Request_ProcoreCreate(ProjectReference projectReference, string subject, string question, string manager, System.Collections.Generic.List<string> marker_guids, Action<amazon.lib.ResultInfo, ProjectReference, string> answer)
            {
                if(answer == null) return;
                answer(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections), projectReference, null);
            }
            public virtual void Request_ProcoreAttach(ProjectReference projectReference, string rfi_id, System.Collections.Generic.List<string> marker_guids, Action<amazon.lib.ResultInfo,
                ProjectReference, string> answer)
            {
                if(answer == null) return;
                answer(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections), projectReference, null);
            }

            /// <summary>
            /// Listeners are not stored, so none is ever called by this class.
            /// </summary>
            public virtual void AddWebBackgroundListener(Func<bool> listener) {}

            /// <summary>
            /// 64 * 1024 * 1024 = 67,108,864 bytes.
            /// </summary>
            public virtual int MAX_UPLOAD_SIZE()
            {
                return 64 * 1024 * 1024;
            }


        }


        /// <summary>
        /// Both constructors leave toLocal and toWorld null and set only offset.
        /// </summary>
        public struct BindTransform
        {
            public Transform_d toLocal;
            public Transform_d toWorld;
            public Transform_d offset;

            /// <summary>
            /// Uses the given project's bind3D.projectOffset, or the identity transform when prj is
            /// null.
            /// </summary>
            public BindTransform(Project prj)
            {
                toLocal = null;
                toWorld = null;
                offset = prj != null ? prj.bind3D.projectOffset : Transform_d.CreateIdentity();
            }
            /// <summary>
            /// The bool is not read and only selects this overload, which takes the project from
            /// Marker.api.
            /// </summary>
            public BindTransform(bool _unused_)
            {
                toLocal = null;
                toWorld = null;
                var prj = Marker.api.project;
                offset = prj != null ? prj.bind3D.projectOffset : Transform_d.CreateIdentity();
            }
        }
    }
}
