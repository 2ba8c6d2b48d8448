// Written for 042 (declared nowhere in the tree): the result records the master's *Async wrappers hand back
// (each wraps a callback-style request: the TaskCompletionSource is set from the callback's arguments or,
// on cancel, with a user-cancel result), the import-publish base of ImportPublish/MultipleScheduleHandler,
// and the night/regular export's states and results. Members are the ones the master's files use.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorviLin;
using ralveto;
using vim;

namespace BribeRo
{
    /// <summary>Marks an event-style handler that is async void on purpose (the RPC layer calls it and its reply goes through answer).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class AsyncVoidMethodAttribute : Attribute
    {
    }

    public partial class AppShareGUIMaster
    {
        public struct ResultLockDB
        {
            public App.ResultExt resExt;
            public ProgressAsyncInterface progress;
        }

        public struct ResultMoveImportToViewer
        {
            public App.ResultExt resExt;
            public AppViewerMirrorClient client;
        }

        public struct ResultLaunchViewer
        {
            public App.ResultExt resExt;
            public AppViewerMirrorClient client;

            /// <summary>Logs a failed launch (callers that go on either way).</summary>
            public void CatchResult()
            {
                if (!resExt.IsOk)
                    amazon.lib.Log.Write($"launchViewer: {resExt.rpcRes}, {resExt.resInfo}");
            }
        }

        public struct ResultGetProjectTitleAndPreview
        {
            public App.ResultExt resExt;
            public string title;
        }

        /// <summary>How a clash export for the viewer ended (doExportClashesAndOpenViewer).</summary>
        public readonly struct ResultExportClashes
        {
            public enum Kind { Ok, UpToDate, OkDeclinedLoadProject, CanceledByUser, Error }

            public readonly Kind kind;
            public bool IsOk => kind == Kind.Ok || kind == Kind.UpToDate || kind == Kind.OkDeclinedLoadProject;

            private ResultExportClashes(Kind kind) { this.kind = kind; }

            public static ResultExportClashes CreateOk() => new ResultExportClashes(Kind.Ok);
            public static ResultExportClashes CreateUpToDate() => new ResultExportClashes(Kind.UpToDate);
            public static ResultExportClashes CreateOkDeclinedLoadProject() => new ResultExportClashes(Kind.OkDeclinedLoadProject);
            public static ResultExportClashes CreateCanceledByUser() => new ResultExportClashes(Kind.CanceledByUser);
            public static ResultExportClashes CreateError() => new ResultExportClashes(Kind.Error);
        }

        public struct ResultTryUpdate
        {
            public App.ResultExt resExt;
            public ProgressAsyncInterface progress;
            public Project project;
        }

        /// <summary>
        /// Base of the handlers that import files given by path (no host CAD app is connected): they run their own
        /// state machine in Exec and answer with a vim.Rpc.Response.
        /// </summary>
        internal abstract class ImportPublishPrototype : ExportBase
        {
            protected readonly Dictionary<string, string> pathsToExternalUuids;
            protected readonly ProjectReference importProjectReference;

            protected ImportPublishPrototype(AppShareGUIMaster THIS, Dictionary<string, string> pathsToExternalUuids, ProjectReference projectReference)
                : base(THIS, null)
            {
                this.pathsToExternalUuids = pathsToExternalUuids;
                this.importProjectReference = projectReference;
            }

            internal abstract Task<vim.Rpc.Response> Exec();

            internal abstract void ForceStop();
        }

        internal partial class ExportRegularOrNight
        {
            private enum State
            {
                RestoreLogin,
                Login,
                ReadProjectLink,
                SelectRegularOrNight,
                SelectProjectNewOrExist,
                CreateProject,
                SelectProjectExist,
                CheckRegion,
                CheckLock,
                UpdateProject,
                SelectScene,
                MergeScenes,
                SelectExportModelPositioning,
                ExportOptions,
                DirectImport,
                Export,
                PostExport,
                NightSettings,
                NightOk,
                End
            }

            private delegate void SelectCadCallback(amazon.lib.ResultInfo result, Project.Cad cad, bool relink, bool newCad);

            /// <summary>ok: true saves the night settings, false cancels, null goes back; relink asks to pick the project again.</summary>
            private delegate void NightExportAnswerDelegate(bool? ok, bool relink);

            private struct ResultExportProcess
            {
                public App.ResultExt resExt;
                public ExportParams exportParams;
            }

            private struct ResultCheckExportOnlySelected
            {
                public App.ResultExt resExt;
                public bool next;
                public bool only_selected;
            }

            private struct ResultCheckBeforeExport
            {
                public App.ResultExt resExt;
                public CheckRes saveChanges;
                public bool saveParams;
            }

            private struct ResultMergeScenes
            {
                public App.ResultExt resExt;
            }

            private struct ResultSelectScene
            {
                public App.ResultExt resExt;
                public Project.Cad cad;
                public bool relink;
                public bool newCad;
            }

            private struct ResultNightExport
            {
                public App.ResultExt resExt;
                public bool? ok;
                public bool relink;
            }

            /// <summary>
            /// The export options step: next_step true goes on to the export, false cancels, null means the options
            /// were closed without an answer; renew goes back to the project choice.
            /// </summary>
            private struct ResultExportOptions
            {
                public App.ResultExt resExt;
                public bool? next_step;
                public bool renew;
            }

            /// <summary>Sets the state to End without awaiting any running step.</summary>
            internal override void ForceStop()
            {
                state = State.End;
            }
        }
    }
}
