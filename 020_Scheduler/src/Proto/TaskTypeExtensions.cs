/*
 * Only ClashDetection tasks need cloud projects; other types return false.
 */
using SilentOrbit.ProtocolBuffers;
namespace Scheduler.Proto
{
	public static class TaskTypeExtensions
	{
		public static bool RequiresCloudProjects(this TaskType type) => type == TaskType.ClashDetection;
	}
}
