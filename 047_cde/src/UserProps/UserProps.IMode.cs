// Written from its callers: one mode of SetUserPropertyDialog (add, rename category, rename property,
// create, minimized); the dialog runs one at a time.
using System;

namespace UserProps
{
    public interface IMode
    {
        bool AllowCreateAnother { get; }
        bool AllowCommitChanges { get; }
        string CommitBtnCaption { get; }
        string TitleCaption { get; }
        string CreateAnotherCaption { get; }

        event Action OnUserSelectionChanged;

        IMode CreateCopyWithSameInitialData();

        void Activate();

        void Deactivate();

        bool TryCommitChanges();
    }
}
