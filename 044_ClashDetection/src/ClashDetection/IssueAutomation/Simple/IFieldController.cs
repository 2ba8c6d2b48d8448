/*
 * A field controller receives clash test data and a view-only flag through RefreshData, and
 * redraws separately through RefreshView.
 */
using Evvirel.Clashes;
using ui6;
using UnityEngine;
using ClashDetection.ResultsPanel;
using ClashDetection.TestPanel;

namespace ClashDetection.IssueAutomation.Simple
{
    public interface IFieldController
    {
        void RefreshData(ClashTestDataWrapper clashTest, bool isViewOnly);
        void RefreshView();
    }
}
