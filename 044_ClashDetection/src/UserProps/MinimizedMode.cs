/*
 * An inert mode with no controls: Activate and Deactivate do nothing, every commit is refused, and
 * OnUserSelectionChanged is never raised.
 */
using System;

using aux;

namespace UserProps
{
    public class MinimizedMode : IMode
    {
        public bool AllowCreateAnother => false;
        public bool AllowCommitChanges => false;
        public string CommitBtnCaption => UserText.OK;
        public string TitleCaption => UserText.SetUserProperty;
        public string CreateAnotherCaption => string.Empty;

        public event Action OnUserSelectionChanged;

        public IMode CreateCopyWithSameInitialData() => new MinimizedMode();

        public void Activate()
        {
        }

        public void Deactivate()
        {
        }

        public bool TryCommitChanges() => false;
    }
}
