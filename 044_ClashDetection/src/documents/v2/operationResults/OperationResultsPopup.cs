/*
 * Shows a popup listing operation results split into a success group and a failure group, and
 * reports whether the user confirmed. Open fills the title, buttons and group headers from a
 * Config. BuildPresentersList then turns each ResultItem into a row presenter under its group and
 * refills the flat list that Awake linked to the list builder. Clicking a header toggles that
 * group; OK and cancel close the popup and pass true or false to the stored callback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ClashDetection.GroupingPopupComponents;
using ui6;

namespace documents.v2.operationResults
{
    public class OperationResultsPopup : PopupBase
    {
        /// <summary>
        /// Flat draw order for the list builder: headers, their rows and an optional delimiter. It
        /// is linked once in Awake and refilled in place, so it must not be replaced with a new
        /// list.
        /// </summary>
        private List<IDrawableCustomHeight> presenters = new List<IDrawableCustomHeight>();

        [UnityEngine.SerializeField] OperationResultsPopupView view;

        protected override PopupBaseView baseView => view;

        GroupPresenter successGroupPresenter;
        GroupPresenter failGroupPresenter;

        CommonDelimeterPresenter groupsDelimeterPresenter;

        private System.Action<bool> resultCallback;

        protected override void Awake()
        {
            base.Awake();

            groupsDelimeterPresenter = new CommonDelimeterPresenter(view.BetweenGroupsSpace);

            successGroupPresenter = new GroupPresenter(view.SuccessGroupView);
            successGroupPresenter.OnClicked += () => SetIsGroupExpanded(successGroupPresenter, !successGroupPresenter.IsExpanded);

            failGroupPresenter = new GroupPresenter(view.FailGroupView);
            failGroupPresenter.OnClicked += () => SetIsGroupExpanded(failGroupPresenter, !failGroupPresenter.IsExpanded);

            aux.TypeHelperShared.SetHandlerAndCall(VisibleProp, value => view.ListBuilder.IsActive = value);
            view.ListBuilder.LinkList(new ElementsHolderCustom<IDrawableCustomHeight>(presenters));
        }

        public Task<bool> OpenAsTask(Config cfg)
        {
            var source = new TaskCompletionSource<bool>();
            // The callback completes the task, and TaskCompletionSource.SetResult throws if it is
            // called twice, so each opened popup must be resolved only once.
            cfg.Callback = source.SetResult;
            Open(cfg);
            return source.Task;
        }

        public void Close()
        {
            OnCloseWithCancelHandler();
        }

        void Open(Config config)
        {
            // A null item list answers false at once, without showing the popup or storing the
            // callback.
            if (config.Items == null)
            {
                config.Callback?.Invoke(false);
                return;
            }

            resultCallback = config.Callback;

            view.PopupTitle.text = config.Title;
            SetupButtons(config);

            successGroupPresenter.Refresh(config.SuccessGroupName, config.SuccessGroupAddCaption);
            failGroupPresenter.Refresh(config.FailGroupName, config.FailGroupAddCaption);

            BuildPresentersList(config.Items);

            SetIsActive(true);
        }

        void BuildPresentersList(List<ResultItem> items)
        {
            successGroupPresenter.Children.Clear();
            successGroupPresenter.Release();

            failGroupPresenter.Children.Clear();
            failGroupPresenter.Release();

            // Each item gets a new Presenter, which measures its height when it is created, so the
            // ElementView sizes must already be cached.
            foreach (var item in items)
            {
                var prevCache = new Presenter(item, view.ElementPrefab);

                if (item.Success)
                    successGroupPresenter.Children.Add(prevCache);
                else
                    failGroupPresenter.Children.Add(prevCache);
            }

            // Old presenters release their views before the list is rebuilt; the group headers
            // were already released above.
            presenters.ForEach(p => p.Release());
            presenters.Clear();

            if (successGroupPresenter.Children.Count > 0)
            {
                presenters.Add(successGroupPresenter);
                presenters.AddRange(successGroupPresenter.Children);
                // A group starts expanded only if the other group is empty. For example, 3
                // successes and 0 failures expands the success group, while 2 successes and 1
                // failure leave both groups collapsed.
                SetIsGroupExpanded(successGroupPresenter, failGroupPresenter.Children.Count == 0);
            }

            // The delimiter is added only when both groups have rows, because presenters is
            // non-empty at this point only after the success group was added.
            if (presenters.Count > 0 && failGroupPresenter.Children.Count > 0)
            {
                presenters.Add(groupsDelimeterPresenter);
            }

            if (failGroupPresenter.Children.Count > 0)
            {
                presenters.Add(failGroupPresenter);
                presenters.AddRange(failGroupPresenter.Children);
                SetIsGroupExpanded(failGroupPresenter, successGroupPresenter.Children.Count == 0);
            }

            view.ListBuilder.SetDirty();

            // OK is usable only when at least one item succeeded.
            view.ButtonOk.interactable = successGroupPresenter.Children.Count > 0;
        }

        private void SetIsGroupExpanded(GroupPresenter group, bool state)
        {
            group.SetIsExpanded(state);
            group.Children.ForEach(c =>
            {
                // Collapsed children are marked filtered and lose their views; expanding only
                // clears the flag before SetDirty.
                c.isFiltered = !state;
                if (!state)
                    c.Release();
            });

            view.ListBuilder.SetDirty();
        }

        void SetupButtons(Config cfg)
        {
            view.ButtonOkCaption.text = cfg.ApplyButtonText;
            view.ButtonOk.gameObject.SetActive(!cfg.DisableApplyButton);
            // An empty override falls back to the localized default caption.
            view.ButtonCancelCaption.text = cfg.OverrideButtonCancelCaption.IsNullOrEmpty() ? "DocumentsGallery.Cancel".LocalizeString() : cfg.OverrideButtonCancelCaption;

            // Without an override the style resets to Secondary, so a style set by an earlier open
            // doesn't carry over.
            if (cfg.OverrideCancelButtonStyle.HasValue)
                view.StyledButtonCancel.RefreshStyle(cfg.OverrideCancelButtonStyle.Value);
            else
                view.StyledButtonCancel.RefreshStyle(ui7.StyledButtonStyle.Secondary);

            view.ButtonCancel.gameObject.SetActive(!cfg.DisableCancelButton);
        }

        protected override void OnCloseWithOkHandler()
        {
            SetIsActive(false);
            resultCallback?.Invoke(true);
        }

        protected override void OnCloseWithCancelHandler()
        {
            SetIsActive(false);
            resultCallback?.Invoke(false);
        }

        private class Presenter : Presenter<ElementView>, IDrawableCustomHeight
        {
            private ResultItem data;

            /// <summary>
            /// Measured once in the constructor from the prefab, so later changes to data don't
            /// change the row height.
            /// </summary>
            private float baseHeight;

            public float height => baseHeight;

            public Presenter(ResultItem data, ElementView prefab) : base(prefab)
            {
                this.data = data;
                baseHeight = prefab.GetPreferredHeight(data.Name, data.Error);
            }

            protected override void RefreshView()
            {
                View.Refresh(data.Icon, data.Name, data.Error);
            }

            protected override void SubscribeForView()
            {
            }

            protected override void UnsubscribeFromView()
            {
            }
        }

        /// <summary>
        /// Wraps one of the two fixed GroupView headers as a list entry. Create ignores the parent
        /// and just shows the existing view, Release hides it, and height comes from the view.
        /// </summary>
        private class GroupPresenter : IDrawableCustomHeight
        {
            private GroupView view;

            public event Action OnClicked;

            public List<Presenter> Children = new List<Presenter>();

            public bool isFiltered { get; set; }
            public bool IsViewExist => view.IsActive;
            public float height => view.Height;
            public bool IsExpanded {  get; private set; }

            public GroupPresenter(GroupView view)
            {
                this.view = view;

                view.OnClicked += () => OnClicked?.Invoke();
            }

            public void Refresh(string name, string addCaption)
            {
                view.Refresh(name, addCaption);
            }

            public void SetIsExpanded(bool value)
            {
                view.SetIsExpanded(value);
                IsExpanded = value;
            }

            public void SetPosition(float x, float y)
            {
                view.SetPosition(x, y);
            }

            public void Create(UnityEngine.Transform parent)
            {
                view.SetActive(true);
            }

            public void Release()
            {
                view.SetActive(false);
            }
        }

        public class ResultItem
        {
            public UnityEngine.Sprite Icon;
            public string Name;
            public string Error;
            public bool Success;

            // если ошибки нет, считаем что все в порядке
            public ResultItem(UnityEngine.Sprite icon, string name, string error = null)
            {
                Icon = icon;
                Name = name;
                Error = error;
                Success = string.IsNullOrEmpty(error);
            }

            /// <summary>
            /// Success comes from the flag here and Error stays null, so a failed item built this
            /// way shows no error text.
            /// </summary>
            public ResultItem(UnityEngine.Sprite icon, string name, bool success)
            {
                Icon = icon;
                Name = name;
                Success = success;
            }
        }

        /// <summary>
        /// Passed by value; OpenAsTask sets Callback on its own copy before Open stores it.
        /// </summary>
        public struct Config
        {
            public string Title;
            public string ApplyButtonText;
            public bool DisableApplyButton;

            public string OverrideButtonCancelCaption;
            /// <summary>
            /// Null keeps the Secondary style.
            /// </summary>
            public ui7.StyledButtonStyle? OverrideCancelButtonStyle;
            public bool DisableCancelButton;

            public string SuccessGroupName;
            public string SuccessGroupAddCaption;
            public string FailGroupName;
            public string FailGroupAddCaption;

            public List<ResultItem> Items;
            public System.Action<bool> Callback;
        }
    }
}
