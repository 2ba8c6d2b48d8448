/*
 * Holds a folder path for a UI area, shows it in a path element, and lets the user pick a new
 * folder with a native dialog. Clicking the browse element opens the dialog at the current path.
 * An approved choice that names an existing directory is assigned to Path, which sets PathSilent
 * and then raises OnPathWasChanged. PathSilent alone stores the value and refreshes the label
 * without raising the public event. The area is enabled only in the Windows editor or player, and
 * only when the binary is not consolidated.
 */
using System;
using iGUI;
using UnityEngine;
using ui.common;

[RequireComponent(typeof(Area))]
public sealed class BrowseFolderController : MonoBehaviour
{
	[SerializeField] Element pathElement = null;
	[SerializeField] Element browseElement = null;

	string _path;
	Area holder;

	public string PathSilent
	{
		private get { return _path; }
		set
		{
			// The comparison ignores case, so "C:\Data" and "c:\data" count as equal and neither
			// the store nor the refresh happens.
			if (string.Compare(_path, value, true) == 0)
			{
				return;
			}

			_path = value;
			OnPathSilentWasChanged?.Invoke();
		}
	}

	event Action OnPathSilentWasChanged;

	public string Path
	{
		get { return PathSilent; }
		set
		{
			// Uses the same case-insensitive check, so OnPathWasChanged fires only for a real
			// change and always after the label refresh.
			if (string.Compare(PathSilent, value, true) == 0)
			{
				return;
			}

			PathSilent = value;
			OnPathWasChanged?.Invoke();
		}
	}

	public event Action OnPathWasChanged;

	private void Awake()
	{
		holder = GetComponent<Area>();
	}

	private void Start()
	{
		browseElement.clickCallback += HandleBrowseClick;
		// Refresh is attached here, so a PathSilent change made before Start does not update the
		// label.
		OnPathSilentWasChanged += Refresh;

		var isEditor =
			Application.platform == RuntimePlatform.WindowsEditor ||
			Application.platform == RuntimePlatform.WindowsPlayer;

		var isEnabled = isEditor && !config.StartupSettings.IsBinaryConsolidated;
		holder.setEnabled(isEnabled);
	}

	public void Refresh()
	{
		pathElement.Title = Path;
	}

	bool IsPathValid(string path)
	{
		try
		{
			if (string.IsNullOrEmpty(path))
				return false;
			if (!System.IO.Directory.Exists(path))
				return false;
            return true;
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
			return false;
		}
	}

	void HandleBrowseClick()
	{
		Action<bool, string> selected = (approved, path) =>
		{
			try
			{
				if (!approved)
				{
					return;
                }
				if (!IsPathValid(path))
				{
					return;
				}
				Path = path;
			}
			catch (Exception e)
			{
				aux.Trace.Error($"{e}");
			}
		};

		NativeDialogs.ShowSelectFolderDialog(Path, selected);
	}
}
