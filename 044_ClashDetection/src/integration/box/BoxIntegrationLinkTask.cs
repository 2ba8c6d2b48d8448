/*
 * Runs the Box linking step by showing the shared folder-connection screen, then raises OnComplete
 * when that screen reports it was closed by the user's own actions.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using amazon.lib;
using static amazon.lib.Box;
using aux;
using Object = UnityEngine.Object;

namespace integration.box
{
  public class BoxIntegrationLinkTask : IIntegrationLinkTask
  {
    public event Action OnComplete;

    public void Run()
    {
      ConnectBoxFolderScreen screen = LSingleton<ConnectBoxFolderScreen>.Instance;
      screen.OnClosedByInternalUserActions += Screen_OnClosedByInternalUserActions;

      screen.Show();
    }

    void Screen_OnClosedByInternalUserActions()
    {
      // The handler removes itself before raising OnComplete, so each Run completes at most once
      // and later closings of the same screen do not raise OnComplete again.
      LSingleton<ConnectBoxFolderScreen>.Instance.OnClosedByInternalUserActions -= Screen_OnClosedByInternalUserActions;
      OnComplete?.Invoke();
    }
  }
}
