/*
 * Holds editable copies of a project's title and thumbnail path and compares them with the values
 * stored on the project. ApplyChanges returns a process that sends the edits to RevisionControl.
 * Property setters raise OnChangesShouldApplied and OnModelWasChanged. Team changes that involve
 * an owner, and global thumbnail changes, also raise OnModelWasChanged.
 */
using System;
using System.IO;
using async;
using UnityEngine;
using amazon.lib;
using aux;
using System.Text.Json.Nodes;
using vim;

public sealed class ProjectPropertiesModel : IDisposable
{
	/// <summary>
	/// Runs the title request and then the thumbnail request. Every step happens inside the
	/// ProcessState setter, so work runs on the call stack as soon as the state is set, starting
	/// from the constructor. For example, with both edits pending the chain is title (progress
	/// 0.4), then thumbnail (0.8), then Completed (1). If the title request fails, the thumbnail
	/// step is skipped.
	/// </summary>
	private sealed class AsyncNameAndThumbnailChanger : IAsyncProcess, IDisposable
	{
		public enum ProcessStateEnum
		{
			None,
			ChangeTitleRequest,
			ChangeThumbnailRequest,
			Completed
		}

		private readonly ProjectPropertiesModel model;

		private ProcessStateEnum _processState;

		public Single Progress { get; private set; }

		public String Operation { get; private set; }

		public String Details { get; private set; }

		public ResultInfo Result { get; private set; } = new ResultInfo(amazon.lib.Result.Undefined);
		public Boolean IsCompleted { get; private set; }
		public object ResultObject => null;

		public void Activate()
		{
			// The first step is chosen from the model's flags: title first if it changed, else
			// thumbnail, else straight to Completed.
			ProcessState = (model.IsProjectTitleChanged ? ProcessStateEnum.ChangeTitleRequest : (model.IsThumbnailChanged ? ProcessStateEnum.ChangeThumbnailRequest : ProcessStateEnum.Completed));
		}

		public void Dispose()
		{}

		public AsyncNameAndThumbnailChanger(ProjectPropertiesModel model)
		{
			this.model = model;
			Activate();
		}

		public ProcessStateEnum ProcessState
		{
			get
			{
				return _processState;
			}
			private set
			{
				// Setting the same state again runs nothing, so a step cannot be repeated by
				// reassigning its state.
				if (_processState == value)
				{
					return;
				}
				_processState = value;
				switch (_processState)
				{
				case ProcessStateEnum.ChangeTitleRequest:
					RequestToChangeTitle();
					break;
				case ProcessStateEnum.ChangeThumbnailRequest:
					RequestToChangeThumbnail();
					break;
				case ProcessStateEnum.Completed:
					IsCompleted = true;
					Progress = 1f;
					// Project listeners are told about the change only when a project is loaded.
					if (LoadedProject.Instance != null)
					{
						LoadedProject.OnProjectPropertiesWereChangedRequest();
					}
					break;
				}
			}
		}

		private void RequestToChangeTitle()
		{
			Progress = 0.2f;
			Details = UserText.GetLocalizedString("Changing project title");
			Result = RevisionControl.ProjectEditTitle(model.Project, model.ProjectTitle);
			Progress = 0.4f;
			// The thumbnail step runs only when the title request succeeded and a thumbnail edit
			// is pending.
			ProcessState = (Result.IsOk && model.IsThumbnailChanged) ? ProcessStateEnum.ChangeThumbnailRequest : ProcessStateEnum.Completed;
		}

		private void RequestToChangeThumbnail()
		{
			// A missing or empty path ends the process with a failing Result and sends no request.
			if (String.IsNullOrEmpty(model.ThumbnailFilePath) || !File.Exists(model.ThumbnailFilePath))
			{
				Result = new ResultInfo(amazon.lib.Result.Fail, "invalid thumbnail path");
				ProcessState = ProcessStateEnum.Completed;
				return;
			}
			Progress = 0.6f;
			Details = UserText.GetLocalizedString("Changing project thumbnail");
			try
			{
				MemoryStream memory = new MemoryStream(File.ReadAllBytes(model.ThumbnailFilePath));

				String path = (!String.IsNullOrEmpty(model.ThumbnailFilePath)) ? model.ThumbnailFilePath.ToLower() : String.Empty;
				// The MIME type is chosen from the lowercased extension. For example, "Pic.JPEG"
				// gives image/jpeg, and any other extension, such as .gif, gives image/png.
				String format = (path.EndsWith(".jpg") || path.EndsWith(".jpeg")) ? "image/jpeg" : "image/png";
				Result = RevisionControl.EditThumbnail(memory, format, model.Project);
				Progress = 0.8f;
				if (Result.IsOk)
				{
					Statistics.AddStat(StatActionType.AdminModifyProjectFile);
				}
				ProcessState = ProcessStateEnum.Completed;
			}
			catch (Exception ex)
			{
				// On an exception the process still completes. Result keeps whatever value it
				// already had.
				Debug.LogException(ex);
				ProcessState = ProcessStateEnum.Completed;
			}
		}
	}

	private ralveto.Project _project;

	private Boolean _isRequestInProgress;

	private String _projectTitle = String.Empty;

	private String _thumbnailFilePath = String.Empty;

	public ProjectPropertiesModel(ralveto.Project project)
	{
		Project = project;
		// The Project setter has already loaded the title and thumbnail. The event subscriptions
		// happen only when a team manager instance exists.
		Subscribe();
	}

	public void Dispose()
	{
		Unsubscribe();
	}

	private void Subscribe()
	{
		if (project.settings.ProjectTeamManager.Instance == null)
		{
			return;
		}
		ralveto.Project.OnTrumbChanged += UpdateThumbnail;
		project.settings.ProjectTeamManager.Instance.OnTeamChanged += FireOnModelWasChanged;
	}

	private void Unsubscribe()
	{
		// This checks the same condition as Subscribe before removing the handlers.
		if (project.settings.ProjectTeamManager.Instance == null)
		{
			return;
		}
		ralveto.Project.OnTrumbChanged -= UpdateThumbnail;
		project.settings.ProjectTeamManager.Instance.OnTeamChanged -= FireOnModelWasChanged;
	}

	public Boolean IsProjectTitleChanged
	{
		get
		{
			// Title comparison is ordinal and case-sensitive. Thumbnail path comparison ignores
			// case.
			return DBTitle != ProjectTitle;
		}
	}

	public Boolean IsThumbnailChanged
	{
		get
		{
			return !String.Equals(DBThumbnailPath, ThumbnailFilePath, StringComparison.OrdinalIgnoreCase);
		}
	}

	public Boolean IsChanged
	{
		get
		{
			return IsProjectTitleChanged || IsThumbnailChanged;
		}
	}

	public event Action OnModelWasChanged;

	private void FireOnModelWasChanged()
	{
		OnModelWasChanged?.Invoke();
	}

	public event Action OnChangesShouldApplied;

	private void FireOnChangesShouldApplied()
	{
		OnChangesShouldApplied?.Invoke();
	}

	private void FireOnModelWasChanged(ralveto.Project.TeamUser user)
	{
		// Team changes refresh the model only when the changed user is an owner.
		if (!user.IsOwner)
		{
			return;
		}
		FireOnModelWasChanged();
	}

	public void Reset()
	{
		// Throws away the pending edits by re-reading the stored values, then notifies listeners.
		GetDataFromTheProjectSilently();
		FireOnModelWasChanged();
	}

	public IAsyncProcess ApplyChanges()
	{
		// With nothing changed there is no process to run, and null is returned.
		if (!IsChanged)
		{
			return null;
		}
		return new AsyncNameAndThumbnailChanger(this);
	}

	public ralveto.Project Project
	{
		get
		{
			return _project;
		}
		private set
		{
			if (_project == value)
			{
				return;
			}
			_project = value;
			GetDataFromTheProjectSilently();
			FireOnModelWasChanged();
		}
	}

	private String DBThumbnailPath
	{
		get
		{
			if (Project == null)
			{
				return String.Empty;
			}
			return Project.Prj4_GetTrumbUrlOrFilePath();
		}
	}

	private String DBTitle
	{
		get
		{
			if (Project == null)
			{
				return String.Empty;
			}
			return Project.Title;
		}
	}

	/// <summary>
	/// Writes the backing fields directly to avoid the setters' events. Callers raise
	/// OnModelWasChanged themselves.
	/// </summary>
	private void GetDataFromTheProjectSilently()
	{
		_projectTitle = ((Project != null) ? Project.Title : String.Empty);
		_thumbnailFilePath = DBThumbnailPath;
	}

	private void UpdateThumbnail()
	{
		// While the local path differs from the stored one, the local path is kept. Otherwise the
		// stored path is re-read and listeners are notified.
		if (IsThumbnailChanged)
		{
			return;
		}
		_thumbnailFilePath = DBThumbnailPath;
		FireOnModelWasChanged();
	}

	public String ProjectTitle
	{
		get
		{
			return _projectTitle;
		}
		set
		{
			if (_projectTitle == value)
			{
				return;
			}
			_projectTitle = value;
			FireOnChangesShouldApplied();
			FireOnModelWasChanged();
		}
	}

	public String ThumbnailFilePath
	{
		get
		{
			return _thumbnailFilePath;
		}
		set
		{
			// Paths that differ only in case count as equal, for example "A.png" and "a.png".
			if (String.Equals(_thumbnailFilePath, value, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}
			_thumbnailFilePath = value;
			FireOnChangesShouldApplied();
			FireOnModelWasChanged();
		}
	}

	public Boolean IsRequestInProgress
	{
		get
		{
			return _isRequestInProgress;
		}
		set
		{
			if (_isRequestInProgress == value)
			{
				return;
			}
			// Listeners are notified only when the flag actually changes.
			_isRequestInProgress = value;
			OnIsRequestInProgressWasChanged?.Invoke();
		}
	}

	public event Action OnIsRequestInProgressWasChanged;
}
