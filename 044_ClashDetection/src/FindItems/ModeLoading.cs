/*
 * Loads one stored search set while the window shows its loading view, then reports the outcome
 * through OnLoadFinished or OnLoadFailed. The constructor turns the loading view on, Activate
 * starts the request, and Close cancels it, clears both events and turns the view off, so a
 * response after Close reaches no one. Adding conditions is refused with a warning, while
 * replacements still go to the context.
 */
using System;
using System.Collections.Generic;

using amazon.lib;

using vim;

using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

using input2;

namespace FindItems
{
    internal class ModeLoading : IMode, IConsumer
    {
        private Context context;
        private SearchSetLoader loader;

        public bool IsVisible => true;
        public bool buttonsAvaliable => false;

        public event Action<Set> OnLoadFinished;
        public event Action<MarkerSearchSet, ResultInfo> OnLoadFailed;

        /// <summary>
        /// Cancel only drops the callback; the request keeps running and its late reply is
        /// discarded.
        /// </summary>
        private class SearchSetLoader : loader.ILoader<Set, ResultInfo>, loader.ICancelable
        {
            private Action<Set, ResultInfo> callback = null;

            public MarkerSearchSet mss { get; }

            public SearchSetLoader(MarkerSearchSet mss)
            {
                this.mss = mss;
            }

            public void Load(Action<Set, ResultInfo> loadHandler)
            {
                this.callback = loadHandler;
                // The request uses the project-or-app cancellation token, so it can also end
                // without this loader cancelling it.
                Marker.api.SearchSets.RequestGetSetUnhandled(mss, aux.ProjectHelperShared.ProjectOrAppCancellationToken, this.HandleRequestDone);
            }

            private void HandleRequestDone(ResultInfo result, Set searchSet)
            {
                // Reorders the reply's arguments into the set-then-result order that ILoader
                // callers expect.
                callback?.Invoke(searchSet, result);
            }

            public void Cancel()
            {
                this.callback = null;
            }
        }

        public ModeLoading(Context context, MarkerSearchSet searchSetToLoad)
        {
            this.context = context;
            this.loader = new SearchSetLoader(searchSetToLoad);
            context.SetLoadingView(true);
        }

        public void Activate()
        {
            this.loader.Load(this.HandleSearchSetLoaded);
        }

        public void Close()
        {
            TryStopLoader();
            OnLoadFinished = null;
            OnLoadFailed = null;
            context.SetLoadingView(false);
        }

        /// <summary>
        /// A finish handler usually switches mode, which calls Close while the loader is still set;
        /// clearing the loader afterwards keeps any later Close from cancelling it again.
        /// </summary>
        private void HandleSearchSetLoaded(Set set, ResultInfo result)
        {
            if (result.IsOk)
            {
                OnLoadFinished?.Invoke(set);
            }
            else
            {
                OnLoadFailed?.Invoke(loader.mss, result);
            }

            this.loader = null;
        }

        private void TryStopLoader()
        {
            if (this.loader != null)
            {
                this.loader.Cancel();
                this.loader = null;
            }
        }

        public void AddPropertyConditions(List<AttribValue> attribValues, PropertyCondition.FlagsEnum flags)
        {
            UnityEngine.Debug.LogWarning("AddPropertyConditions won't work in Loading mode");
        }

        public void AddCondition(GroupPresenter targetGroup, Condition condition)
        {
            UnityEngine.Debug.LogWarning("AddCondition won't work in Loading mode");
        }

        public void ReplaceCondition(ISingleConditionPresenter presenter, Condition condition)
        {
            // Replacements are still applied while loading.
            context.ReplaceCondition(presenter, condition);
        }


        public void Consume(IReusableData inputData)
        {
        }

        public void Fill(Input2Log log)
        {
        }


    }
}
