// Written from its callers (ProjectOpener.Open/OpenAsync/OpenCloudAsync/OpenLocalAsync, ProjectControl): what to open.
using ralveto;

public class ProjectOpenerArgs
{
    public string Title;
    public ProjectReference Reference;
    /// <summary>-1 opens the newest revision.</summary>
    public int Revision = -1;
    public bool IsArchived;
    public bool IsSuspended;
    public bool CheckExistence;
    /// <summary>Update the cached project without asking the user.</summary>
    public bool IsSilenceUpdate;
    /// <summary>Close the project again once the update is done.</summary>
    public bool IsCloseAfterUpdate;
}
