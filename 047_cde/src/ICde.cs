/*
 * Common contract for one CDE integration: provider names and descriptions, login with an optional
 * project and forced re-login, creating file objects from a link or an id, downloads and folder
 * date lookups that report through callbacks carrying a ResultInfo, fixed-size icons, and revision
 * and gallery shortcut helpers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using amazon.lib;
using static ralveto.Project;
using static ralveto.Project.Props5;
using vim;
using loader;
using embedded_viewer;


/// <summary>
/// Unified_CDE_Interface
/// </summary>
public interface ICde
{

    // Login
    bool IsIntegrationActive();
    string Provider();
    string ProviderReadable();
    string DescriptionReadable();
    string FailedToDisconnectFormat { get; }
    /// <summary>
    /// Both login overloads report success as a bool; the second ties the login to a given project.
    /// </summary>
    void Login(Action<bool> onLoginDone, bool forceReLogin);
    void Login(ralveto.Project prj, Action<bool> onLoginDone, bool forceReLogin);

    // Create
    public ICdeFile TryCreateFile(vim.Marker.CDELink vimCdeLink);
    public ICdeFile TryCreateFile(string name, string fileId);

    
    
    // Download
    public void RequestLinkDownload(ralveto.Project proj, vim.Marker.CDELink vimCdeLink, Action<ResultInfo, string, string, string, ralveto.Project.CDEsCache.FileExt> callback);
    /// <summary>
    /// Returns a bool as well as reporting through the callback, unlike the void link download
    /// above.
    /// </summary>
    public bool RequestFileDownload
    (
        ralveto.Project proj,
        string fileId,
        Action<ResultInfo, string, string, string, ralveto.Project.CDEsCache.FileExt> callback
    );
    public void RequestLoadModifiedDateForFilesInFolder(string getFolderByFileIdInside, Action<ResultInfo, Dictionary<string, DateTime?>> callback);
    Texture2D GetTexture16();
    Sprite GetSprite24();
    Sprite GetSprite30();
    Texture2D GetSheetTexture60();
    Sprite GetGallery2DSprite();
    Sprite GetGallery2DSprite24();
    
    
    // Markers, Sheets and Revisions (Version Control)
    RevisionStory.IRevisionsHolder? TryCreateRevisionsHolder(string fileId);
    /// <summary>
    /// Both gallery methods fill a caller-supplied collection instead of returning one.
    /// </summary>
    void GetGalleryShortcutOpenDatas(ICollection<cde.maingallery.BaseOpenData> target);
    void GetGalleryHomeFolderShortcuts(ICollection<cde.homefolder.IHomeFolderItemModel> target);
}
