/*
 * Extension checks that decide whether a cloud project response grants access: the request must
 * succeed and the project must be updatable.
 */
using amazon.lib;
using Scheduler.Library;
using Scheduler.Library.Cloud;

namespace Scheduler.Service.Workers.CacheWorker;

public static class CacheMasterWorkerHelper
{
	/// <summary>
	/// A null project is false. Otherwise the project is updatable when it is neither archived nor
	/// suspended, or when its access level is Org.
	/// </summary>
	public static bool IsUpdatableProject(this ClouderProjectInfo projectInfo) 
		=> projectInfo is {archived: false, suspended: false} || projectInfo?.accessLevel == ProjectAccess.Org;
	
	public static bool HasAccess(this CloudProjectInfoResponse projectInfo) 
		=> projectInfo.Result.IsOk && projectInfo.ProjectInfo.IsUpdatableProject();
}
