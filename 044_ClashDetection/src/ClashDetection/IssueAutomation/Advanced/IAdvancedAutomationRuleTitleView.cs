/*
 * Title editing is driven by events: the view raises request, cancel and completion with the new
 * text, and is redrawn through RefreshTitleView with the title and two flags.
 */
using Evvirel.Clashes;
using System;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced
{
    public interface IAdvancedAutomationRuleTitleView
    {
        event Action OnEditTitleRequested;
        event Action OnEditTitleCanceled;
        event Action<string> OnEditTitleCompleted;

        void RefreshTitleView(string title, bool isViewOnly, bool isEditingNow);
    }

}
