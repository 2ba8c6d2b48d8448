/*
 * Keeps the SharePoint URL view in step with FeaturesController screen states, and forwards login
 * and connect requests and the cancel event to the singleton view. It subscribes in the
 * constructor, so an instance must exist before state changes for the view to be shown or hidden
 * by state.
 */
using System;
using amazon.lib;
using UnityEngine.UI;
using application.logic;
using aux;

namespace integration.sharepoint
{
  public class EnterSharepointURLScreenLogic : IEnterSharepointURLScreen
  {
    private static EnterSharepointURLScreen View => Singleton<EnterSharepointURLScreen>.Instance;
    private static bool IsViewExist => Singleton<EnterSharepointURLScreen>.IsInstantiated();

    public EnterSharepointURLScreenLogic()
    {
      Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
      Singleton<FeaturesController>.Instance.UpdateHistoryValidators += IsNeedUpdateHistory;
    }

    public event Action OnCancel
    {
      // Handlers are attached directly to the view singleton's event, so the view holds them.
      add => View.OnCancel += value;
      remove => View.OnCancel -= value;
    }

    public void TryLogIn()
    {
      View.TryLogIn();
    }

    public void TryConnectProject()
    {
      View.TryConnectProject();
    }

    private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
      // A switch to a message or modal box leaves the view as it is.
      if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
      {
        return;
      }

      bool isViewExistAndVisible = IsViewExist && View.IsVisible.Value;
      bool isDestCorrect = to == ScreensEnum.ENTER_SHAREPOINT_URL_LOGIN || to == ScreensEnum.ENTER_SHAREPOINT_URL_CONNECT;

      // Enter or Exit is called only when visibility disagrees with the destination. For example,
      // leaving a URL state for another screen while visible calls Exit, while entering a URL
      // state the view already shows does nothing.
      if (isDestCorrect != isViewExistAndVisible)
      {
        if (isDestCorrect)
        {
          View.Enter(to);
        }
        else
        {
          View.Exit();
        }
      }
    }
    /// <summary>
    /// Returns false only for a move from ENTER_SHAREPOINT_URL_LOGIN to MODAL_SCREEN; every other
    /// transition updates history.
    /// </summary>
    private bool IsNeedUpdateHistory(ScreensEnum from, ScreensEnum to)
    {
      if (from != ScreensEnum.ENTER_SHAREPOINT_URL_LOGIN)
      {
        return true;
      }

      if (to == ScreensEnum.MODAL_SCREEN)
      {
        return false;
      }
      else
      {
        return true;
      }
    }
  }
}
