// Written from menuDublicateProject (ProjectOpener.SheetSkipsAndSilentProgress): the duplicate's title, target and progress shares, which
// Dublicate (ProjectOpener.cs) works out and hands to it.
using System;

public sealed partial class ProjectOpener
{
    string newTitle, operationName, zipPath;
    bool forOSX, exportIssues;
    IDisposable linkedResourceGuard;
    float progressCloudIssues, progressCloudContent, progressCloudDublicate, progressLocalDublicate, progressOpenLocal, progressExportToExe;
}
