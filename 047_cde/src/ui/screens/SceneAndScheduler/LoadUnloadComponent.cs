using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using EntityID = ralveto.Project.Props5.EntityID;

namespace ui.screens.SceneAndScheduler
{
    /// <summary>
    /// The linked-models window asking which links load, opened by the user (reload) or before the 3D scene
    /// loads. Written from its callers (Scene3DHelper, SelectLinksBeforeLoad3D, SelectLinksForReload3D,
    /// LoadUnloadModelsManager): its rows are the project's heads, checked as they are loaded; accepting
    /// makes the checked rows the heads the scene loads.
    /// </summary>
    public class LoadUnloadComponent
    {
        public static LoadUnloadComponent Instance => LSingleton<LoadUnloadComponent>.Instance;

        /// <summary>
        /// Set when a scene load met too many models, so the next load asks which links to load.
        /// </summary>
        public static bool ForceOpenWindowOnNextSceneLoad { get; set; }

        ISceneAndSchedulerController controller;
        SceneAndSchedulerHelper.WindowState state;
        Action onAccept, onCancel;

        public bool IsActive => controller != null && controller.IsActive;

        public static bool NeedToShowLoadUnload(ralveto.Project project) => project != null && ForceOpenWindowOnNextSceneLoad;

        /// <summary>
        /// The heads load as they were saved loaded for the project.
        /// </summary>
        public static Result LoadHeadsIsLoadedState()
        {
            HelperV5.RestoreAllHeadsLoadState();
            return Result.OK;
        }

        public void ShowByUser(ISceneAndSchedulerController ctrl, Action ok, Action canceled)
            => Show(ctrl, SceneAndSchedulerHelper.WindowState.LoadUnloadLinksByUser, false, ok, canceled);

        public async Task<Result> ShowBefore3DSceneAsync(CancellationToken externalToken, ISceneAndSchedulerController ctrl)
        {
            ForceOpenWindowOnNextSceneLoad = false;
            var answer = new TaskCompletionSource<Result>();
            Show(ctrl, SceneAndSchedulerHelper.WindowState.LoadUnloadLinksBefore3D, true,
                () => answer.TrySetResult(Result.OK), () => answer.TrySetResult(Result.UserCancel));
            using (externalToken.Register(() => answer.TrySetResult(Result.UserCancel)))
            {
                var result = await answer.Task;
                Hide();
                return result;
            }
        }

        void Show(ISceneAndSchedulerController ctrl, SceneAndSchedulerHelper.WindowState windowState, bool saved, Action ok, Action canceled)
        {
            controller = ctrl;
            state = windowState;
            onAccept = ok;
            onCancel = canceled;
            ctrl.AcceptBtn_OnClicked += Accept;
            ctrl.CancelBtn_OnClicked += Cancel;
            ctrl.Show(windowState);
            ctrl.ApplyData(BuildHeads(saved));
        }

        void Accept()
        {
            FillSelectedHeadsCoreArray();
            var ok = onAccept;
            Hide();
            ok?.Invoke();
        }

        void Cancel()
        {
            var canceled = onCancel;
            Hide();
            canceled?.Invoke();
        }

        public void Hide()
        {
            if (controller == null)
                return;
            controller.AcceptBtn_OnClicked -= Accept;
            controller.CancelBtn_OnClicked -= Cancel;
            controller.Hide(state);
            controller = null;
            onAccept = onCancel = null;
        }

        /// <summary>
        /// The checked rows of the window become the scene's selected heads (the heads to load).
        /// </summary>
        public void FillSelectedHeadsCoreArray()
        {
            var selected = new HashSet<EntityID>();
            var stack = new Stack<IScenePresenter>((controller ?? SceneAndSchedulerController.Instance).GetAllTopLevelPresenters());
            while (stack.Count > 0)
            {
                var presenter = stack.Pop();
                if (presenter.IsSelected)
                    selected.Add(presenter.data.entity);
                foreach (var child in presenter.GetEnumerationOfChildren())
                    stack.Push(child);
            }
            HelperV5.SetHeadsToLoad(selected);
        }

        /// <summary>
        /// One row per CAD with its heads below; saved reads the load state saved for the project
        /// (before the scene loads), otherwise the current one.
        /// </summary>
        internal static List<HeadData> BuildHeads(bool saved)
        {
            var list = new List<HeadData>();
            var props = SceneProps.Instance;
            if (props == null)
                return list;
            foreach (var cad in props.FillCadsHeadsData())
                list.Add(SpawnHead(props, cad, cad.CadEntityId, null, saved));
            return list;
        }

        static HeadData SpawnHead(SceneBuilder.ISceneProps props, SceneBuilder.ICadHeadsData cad, EntityID entity, HeadData parent, bool saved)
        {
            var head = SceneAndSchedulerHelper.SpawnData(cad, cad.GetEvvirelName(entity), entity, props,
                SceneAndSchedulerHelper.UnitTransformPositioningToString(cad.unitTransform),
                SceneAndSchedulerHelper.UnitTransformToString(cad.unitTransform));
            head.Parent = parent;
            head.IsLoaded = saved ? props.Saved_IsHeadLoaded(entity) : props.IsHeadLoaded(entity);
            if (!props.IsLowestHead(entity))
                foreach (var child in props.GetChildren(entity))
                    if (props.IsHead(child))
                        head.Children.Add(SpawnHead(props, cad, child, head, saved));
            return head;
        }
    }

    /// <summary>
    /// The project's scenes and scheduler window (SceneAndSchedulerV5's screen): the heads as they are
    /// loaded now; its close button goes back. Written from SceneAndSchedulerV5's calls.
    /// </summary>
    public class SceneAndSchedulerComponent
    {
        public static SceneAndSchedulerComponent Instance => LSingleton<SceneAndSchedulerComponent>.Instance;

        ISceneAndSchedulerController controller => SceneAndSchedulerController.Instance;
        Action onBack;

        public void ShowHeads(Action back)
        {
            onBack = back;
            controller.CancelBtn_OnClicked += Back;
            controller.Show(SceneAndSchedulerHelper.WindowState.SceneAndScheduler);
            controller.ApplyData(LoadUnloadComponent.BuildHeads(false));
        }

        void Back() => onBack?.Invoke();

        public void Hide()
        {
            controller.CancelBtn_OnClicked -= Back;
            controller.Hide(SceneAndSchedulerHelper.WindowState.SceneAndScheduler);
            onBack = null;
        }
    }
}

