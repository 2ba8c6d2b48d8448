/*
 * Declares an issue automation tab and the edit controller. Commit and type switching report their
 * outcome through a bool callback instead of a return value, so an implementation can finish them
 * after the call returns.
 */
using System;
using ClashDetection.TestPanel;
using ui6;

namespace ClashDetection.IssueAutomation
{
    public interface IIssueAutomationPopupTab
    {
        bool Visible { get; set; }
        float PreferredWidth { get; }

        void RefreshFields(ClashTestDataWrapper clashTest, bool isViewOnly);
        void RefreshLocale();

        void TryCommitEditedState(Action<bool> callback); 
        void TryPrepareSwitchToOtherType(Action<bool> callback);
    }

    public interface IEditController : input2.IToggleConsumer, input2.IConsumer
    {
        void CollapseDropdown();
    }
}
