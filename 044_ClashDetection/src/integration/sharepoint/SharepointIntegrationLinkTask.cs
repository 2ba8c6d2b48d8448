/*
 * Runs the SharePoint link step. It subscribes to the URL screen's cancel event and the library
 * screen's completion event, then opens the URL screen in connect mode. Whichever event fires
 * first removes both handlers and raises OnComplete, so the other event can no longer complete
 * this task.
 */
using System;

namespace integration.sharepoint
{
	public class SharepointIntegrationLinkTask : IIntegrationLinkTask
	{
    private IEnterSharepointURLScreen enterURLScreen => SharepointHelper.enterUrlScreen;
    private IConnectSharepointLibrariesScreen connectLibrariesScreen => SharepointHelper.connectLibrariesScreen;

    public event Action OnComplete;

    public void Run()
    {
      Subscribe();
      enterURLScreen.TryConnectProject();
    }

    private void Subscribe()
    {
      enterURLScreen.OnCancel += EnterURLScreen_OnCancel;
      connectLibrariesScreen.OnComplete += ConnectLibrariesScreen_OnComplete;
    }
    private void Unsubscribe()
    {
      enterURLScreen.OnCancel -= EnterURLScreen_OnCancel;
      connectLibrariesScreen.OnComplete -= ConnectLibrariesScreen_OnComplete;
    }

    private void EnterURLScreen_OnCancel()
    {
      Unsubscribe();
      OnComplete?.Invoke();
    }
    private void ConnectLibrariesScreen_OnComplete()
    {
      Unsubscribe();
      OnComplete?.Invoke();
    }
  }
}
