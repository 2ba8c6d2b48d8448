/*
 * Single-select mode for the set picker. A click on any row ends the selection at once with that
 * one set, so the OK button, toggle clicks and keyboard input do nothing here. On activation it
 * marks the presenter of the last used set as selected, if that set is in the list.
 */
using System;
using System.Collections.Generic;
using ui6;
using vim;

namespace AppSetPicker
{
    public class SingleSelectMode : IMode
    {
        private List<SetPresenter> presenters;

        public event Action<List<AppearSet>> OnEndSelectionRequested;

        public bool CanEndWithOkButton { get { return false; } }

        public SingleSelectMode(List<SetPresenter> presenters)
        {
            this.presenters = presenters;
        }

        public void Activate()
        {
            var lastUsedSet = AppearanceTemplatesManager.Instance.LastUsedSet;

            if (lastUsedSet != null)
            {
                foreach (var p in presenters)
                {
                    // The loop stops at the first presenter whose set equals the last used one, so
                    // at most one row is marked.
                    if (p.AppSet == lastUsedSet)
                    {
                        p.SetIsSelected(true);
                        return;
                    }
                }
            }
        }

        public void Deactivate()
        {
        }

        public void PresenterClicked(SetPresenter presenter)
        {
            OnEndSelectionRequested?.Invoke(new List<AppearSet>(1) { presenter.AppSet });
        }

        public void PresenterToggleClicked(SetPresenter presenter)
        {
        }

        public void ButtonOkClickHandler()
        {
        }

        public void Consume(input2.IReusableData inputData)
        {
        }
    }
}
