// Base of Forge.TaskDownloadFilesMAO (Forge.TokenRetryAndGC.cs). The task keeps all of its state and its own
// Res in the derived class; nothing is called through the base.
namespace amazon.lib
{
	public abstract class DownloadFilesTaskBase
	{
	}
}
