/*
 * Contracts for a step-counting progress display, which carries a cancel flag and message text,
 * and for a holder that owns an export ProgressBar and can end the application.
 */
namespace Evvirel
{
  public interface IProgressBar
  {
    int Maximum { get; set; }

    bool isCanceled { get; set; }

    /// <summary>
    /// Advances one step toward Maximum and shows the message.
    /// </summary>
    bool PerformStep(string message);

    string GetInfo();

    void SetInfo(string prevMessage, bool forceUpdate);

    void updateCommitSceneMsg(float arg1, string arg2);
  }

  public interface IProgressBarHolder
  {
    ProgressBar exportProgress { get; set; }

    void ExitApp(bool isOk);
  }
}
