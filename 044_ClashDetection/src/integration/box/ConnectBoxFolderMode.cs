/*
 * Drives the Box folder picker for a bound view. Each user action first asks the login window to
 * log in to Box. On success it either loads a folder through a BoxFolderLoader or sends a
 * ConnectBoxFolderRequest for the chosen folder. At most one loader and one connect request are
 * held at a time: a new one disposes or cancels the old one. A loaded folder fills the view with
 * its subfolders and becomes the folder that refresh reloads. A connect success or a cancel raises
 * OnHideNeeded, and Clear tears down the loader, the request and the view subscriptions.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.Box;
using cde.util;

namespace integration.box
{
  public class ConnectBoxFolderMode
  {
    ConnectBoxFolderModeView view;
    ConnectBoxFolderRequest connectRequest;
    BoxFolderLoader folderLoader;
    /// <summary>
    /// Holds the last folder that loaded successfully; it stays null until the first load succeeds,
    /// and refresh reloads it.
    /// </summary>
    ConnectBoxFolderItemModel currentFolder;

    public event Action OnHideNeeded;

    public void Activate(ConnectBoxFolderModeView view)
    {
      this.view = view;
      SubscribeToView();

      // Starts the view with no trace folder and no connection progress before the first login
      // attempt.
      view.SetTreeTraceFolder(null);
      view.SetConnectionProgressVisible(false);
      view.ShowLoadingFolders();

      Action<bool> afterConnectionAttemptDone = delegate (bool isLoggedIn)
      {
        if (isLoggedIn)
        {
          StartLoadingRootFolder();
        }
        else
        {
          view.ShowError(BoxHelper.NotLoggedInText);
        }
      };
      aux.Singleton<IntegrationLoginWindow>.Instance.LoginToBox(afterConnectionAttemptDone, false);
    }

    public void Clear()
    {
      TryRemoveFolderLoader();
      TryRemoveConnectRequest();
      view.SetConnectionProgressVisible(false);
      view.Hide();
      UnsubscribeFromView();
      // Once view is null, Clear and every handler that touches view need a new Activate first.
      view = null;
    }

    List<ConnectBoxFolderItemModel> GetFolderModels(Folder folder)
    {
      List<ConnectBoxFolderItemModel> result = new List<ConnectBoxFolderItemModel>();
      // Only children that CheckIsFolder accepts become rows, so files in the folder are dropped;
      // callers must ensure item_collection is not null.
      foreach (ItemShort child in folder.item_collection.entries)
      {
        bool isFolder = BoxHelper.CheckIsFolder(child);
        if (isFolder)
        {
          var fm = new ConnectBoxFolderItemModel(child);
          result.Add(fm);
        }
      }
      return result;
    }

    void SubscribeToView()
    {
      view.OnOpenRootRequested += HandleOpenRootRequested;
      view.OnConnectFolderRequested += HandleConnectFolderRequested;
      view.OnOpenFolderRequested += HandleOpenFolderRequested;
      view.OnCancelRequested += HandleCancelRequested;
      view.OnRefreshRequested += HandleRefreshRequested;
    }

    void UnsubscribeFromView()
    {
      view.OnOpenRootRequested -= HandleOpenRootRequested;
      view.OnConnectFolderRequested -= HandleConnectFolderRequested;
      view.OnOpenFolderRequested -= HandleOpenFolderRequested;
      view.OnCancelRequested -= HandleCancelRequested;
      view.OnRefreshRequested -= HandleRefreshRequested;
    }

    void StartLoadingRootFolder()
    {
      StartLoadingFolder("0");
    }

    void StartLoadingFolder(string folderId)
    {
      // Any loader still running is dropped first, so its late callbacks cannot overwrite the view
      // with an older folder.
      TryRemoveFolderLoader();

      folderLoader = new BoxFolderLoader(folderId);
      folderLoader.OnError += HandleFolderLoadError;
      folderLoader.OnSuccess += HandleFolderLoaded;
      folderLoader.Load();
    }

    void TryRemoveFolderLoader()
    {
      if (folderLoader != null)
      {
        folderLoader.OnError -= HandleFolderLoadError;
        folderLoader.OnSuccess -= HandleFolderLoaded;
        folderLoader.Dispose();
        folderLoader = null;
      }
    }

    void HandleFolderLoaded(Folder folder, bool isOffline)
    {
      // A result flagged as offline is handled as a load error instead of being shown.
      if (isOffline)
      {
        HandleFolderLoadError();
        return;
      }

      // The current folder is set before the empty check, so refresh also works for an empty
      // folder.
      currentFolder = new ConnectBoxFolderItemModel(folder);

      // A null collection or zero entries shows the empty state. A folder that holds only files
      // passes this check, and ShowFolders then receives an empty list.
      if (folder.item_collection == null || folder.item_collection.entries.Count == 0)
      {
        view.ShowEmpty();
      }
      else
      {
        view.ShowFolders(GetFolderModels(folder));
      }

      view.SetTreeTraceFolder(currentFolder);

      // The finished loader is unsubscribed and disposed so the next load starts from no loader.
      TryRemoveFolderLoader();
    }

    /// <summary>
    /// This overload matches the loader's error signature; the ResultInfo detail is not used.
    /// </summary>
    void HandleFolderLoadError(ResultInfo result)
    {
      HandleFolderLoadError();
    }

    void HandleFolderLoadError()
    {
      view.ShowError(aux.UserText.FailedToLoadBoxFoldersList);
      TryRemoveFolderLoader();
    }

    void HandleOpenRootRequested()
    {
      Action<bool> afterConnectionAttemptDone = delegate (bool isLoggedIn)
      {
        if (isLoggedIn)
        {
          view.ShowLoadingFolders();
          StartLoadingRootFolder();
        }
        else
        {
          view.ShowError(BoxHelper.NotLoggedInText);
        }
      };
      aux.Singleton<IntegrationLoginWindow>.Instance.LoginToBox(afterConnectionAttemptDone, false);
    }

    void HandleOpenFolderRequested(ItemShort folder)
    {
      Action<bool> afterConnectionAttemptDone = delegate (bool isLoggedIn)
      {
        if (isLoggedIn)
        {
          view.ShowLoadingFolders();
          StartLoadingFolder(folder.id);
        }
        else
        {
          view.ShowError(BoxHelper.NotLoggedInText);
        }
      };
      aux.Singleton<IntegrationLoginWindow>.Instance.LoginToBox(afterConnectionAttemptDone, false);
    }
    
    void HandleConnectFolderRequested(ItemShort folder)
    {
      Action<bool> afterConnectionAttemptDone = delegate (bool isLoggedIn)
      {
        if (isLoggedIn)
        {
          connectRequest = new ConnectBoxFolderRequest(
            folder,
            HandleShortcutCreated,
            HandleShortcutCreationError
          );
          connectRequest.Call();
          view.SetConnectionProgressVisible(true);
        }
        else
        {
          view.ShowError(BoxHelper.NotLoggedInText);
        }
      };

      // Any pending connect request is cancelled before the login attempt, so only the request
      // from the newest click can report back.
      TryRemoveConnectRequest();

      aux.Singleton<IntegrationLoginWindow>.Instance.LoginToBox(afterConnectionAttemptDone, false);
    }

    void TryRemoveConnectRequest()
    {
      if (connectRequest != null)
      {
        connectRequest.Cancel();
        connectRequest = null;
      }
    }

    void HandleShortcutCreated()
    {
      view.SetConnectionProgressVisible(false);
      OnHideNeeded?.Invoke();
    }

    void HandleShortcutCreationError(string errorStr)
    {
      view.SetConnectionProgressVisible(false);
      aux.SingletonShared<IMessageBoxPopup>.Instance.ShowError(errorStr);
    }

    void HandleCancelRequested()
    {
      OnHideNeeded?.Invoke();
    }

    void HandleRefreshRequested()
    {
      // Before any successful load this does nothing. Otherwise it goes through login again and
      // reloads the current folder by its item.
      if (currentFolder != null)
      {
        HandleOpenFolderRequested(currentFolder.Item);
      }
    }
  }
}
