/*
 * Shows or hides the tag editor on feature state changes: entering EDIT_ISSUES_TAGS_SCREEN calls
 * Enter and leaving it calls Exit, while message and modal boxes are ignored so the editor stays
 * open beneath them.
 */
using aux;
using UnityEngine;
using application.logic;

public class IssueTagsEditScreenLogic
{
    IssueTagsEdit view => Singleton<IssueTagsEdit>.Instance;
    bool isViewExist => Singleton<IssueTagsEdit>.IsInstantiated();
    public IssueTagsEditScreenLogic()
    {
        Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
    }
    protected void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
        {
            return;
        }
        // A missing instance counts as hidden.
        bool viewExist = isViewExist && view.Visible;
        bool shouldBeVisible = to == ScreensEnum.EDIT_ISSUES_TAGS_SCREEN;
        if (shouldBeVisible != viewExist)
        {
            if(shouldBeVisible)
            {
                view.Enter();
            }
            else
            {
                view.Exit();
            }
        }

    }
}
