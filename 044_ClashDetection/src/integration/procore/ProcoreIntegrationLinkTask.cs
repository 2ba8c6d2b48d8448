/*
 * Shows the shared Procore integration screen and raises OnComplete when that screen reports it
 * was closed by the user's own actions. The handler unsubscribes itself before raising OnComplete,
 * so a later close of the screen does not complete this task again.
 */
using System;
using aux;

namespace integration.procore
{
	public class ProcoreIntegrationLinkTask : IIntegrationLinkTask
	{
    public event Action OnComplete;

    public void Run()
    {
      ProcoreIntegrationScreen screen = Singleton<ProcoreIntegrationScreen>.Instance;
      screen.OnClosedByInternalUserActions += Screen_OnClosedByInternalUserActions;
      screen.Show();
    }

    private void Screen_OnClosedByInternalUserActions()
    {
      Singleton<ProcoreIntegrationScreen>.Instance.OnClosedByInternalUserActions -= Screen_OnClosedByInternalUserActions;
      OnComplete?.Invoke();
    }
  }
}
