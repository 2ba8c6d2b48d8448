/*
 * Fetches the project list as soon as it is constructed, then passes the callback the projects
 * that are cloud, valid, not archived and not suspended, each wrapped in a ProjectWrapper. The
 * callback fires at most once, and Cancel drops it so a late response is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using loader;
using static amazon.lib.RevisionControl;

namespace settings.transfer
{

public class CloudProjectsLoader : ICancelable
{
	private Action<List<ProjectWrapper>> callback;

	public CloudProjectsLoader(Action<List<ProjectWrapper>> callback)
	{
		this.callback = callback;
		LoadProjectsAsync().HandleExceptions();
	}

	private async Task LoadProjectsAsync()
	{
		await ProjectManager.Instance.RequestProjectListAsync();
		HandleProjectsLoaded();
	}

	private void HandleProjectsLoaded()
	{
		// Null after delivery or after Cancel, so a request that completes late does nothing.
		if (callback == null)
		{
			return;
		}

		var map = ProjectList?.Where(item => item != null && item.IsCloud && item.IsValidCloud && !item.CloudArchived && !item.CloudSuspended).Select(item => new ProjectWrapper(item)).ToList();
            
		// A null project list becomes an empty list, so the callback never receives null.
		callback(map ?? new List<ProjectWrapper>());
		Clear();
	}

	public void Cancel()
	{ 
		Clear();
	}

	private void Clear()
	{
		callback = null;
	}
}
}
