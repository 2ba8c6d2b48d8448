/*
 * Stores and applies a mapping between local and cloud task-run uuids and headers, kept as
 * TaskRunSyncMap rows in SQLite. Rows are written once a local run and its cloud counterpart are
 * known. Later lookups in either direction rewrite a run, or an event's run reference, in place
 * and return the same object. Unmapped input passes through unchanged.
 */
using Scheduler.Library.Database.Tables1;
using Scheduler.Proto;
using SQLite;
using TaskRun = Scheduler.Proto.TaskRun;
using TaskRunHeader = Scheduler.Proto.TaskRunHeader;

namespace Scheduler.Service.Workers.CacheWorker
{
	public class TaskRunSyncMapper
	{
		public static bool TryAddLocalToCloudTaskRunMap(SQLiteConnection dbc, TaskRunSyncMap syncMap)
		{
			try
			{
				// If the insert throws, for example on a constraint violation, the exception is
				// logged and false is returned instead of being rethrown.
				dbc.Insert(syncMap);
				return true;
			}
			catch (Exception e)
			{
				amazon.lib.Log.Write("Can't add task run map: " + e.Message);
				return false;
			}
		}
		
		public static bool TryAddLocalToCloudTaskRunMap(SQLiteConnection dbc, TaskRun localTaskRun, TaskRun cloudTaskRun)
		{
			// Both headers are stored as serialized bytes, so either side can be restored later
			// without reloading the other run.
			var syncMap = new TaskRunSyncMap
			{
				LocalTaskRunUuid = localTaskRun.Uuid,
				LocalTaskRunHeader = TaskRunHeader.SerializeToBytes(localTaskRun.Header),
				CloudTaskRunUuid = cloudTaskRun.Uuid,
				CloudTaskRunHeader = TaskRunHeader.SerializeToBytes(cloudTaskRun.Header)
			};
			return TryAddLocalToCloudTaskRunMap(dbc, syncMap);
		}

		public static TaskRun GetMappedCloudToLocalTaskRun(SQLiteConnection dbc, TaskRun taskRun)
		{
			//cloud->local
			var cloudTaskRunUuid = taskRun.Uuid;
			// Find returns the first matching row or null. When there is no row or no stored local
			// header, the run comes back untouched.
			var syncMap = dbc.Find<TaskRunSyncMap>(map => map.CloudTaskRunUuid == cloudTaskRunUuid);
			if (syncMap != null && syncMap.LocalTaskRunHeader != null)
			{
				taskRun.Uuid = syncMap.LocalTaskRunUuid;
				taskRun.Header = TaskRunHeader.Deserialize(syncMap.LocalTaskRunHeader);
			}
			return taskRun;
		}
		
		public static TaskRun GetMappedLocalToCloudTaskRun(SQLiteConnection dbc, TaskRun taskRun)
		{
			//local->cloud
			var localTaskRunUuid = taskRun.Uuid;
			// This mirrors the cloud-to-local lookup, keyed on the local uuid and restoring the
			// cloud header.
			var syncMap = dbc.Find<TaskRunSyncMap>(map => map.LocalTaskRunUuid == localTaskRunUuid);
			if (syncMap != null && syncMap.CloudTaskRunHeader != null)
			{
				taskRun.Uuid = syncMap.CloudTaskRunUuid;
				taskRun.Header = TaskRunHeader.Deserialize(syncMap.CloudTaskRunHeader);
			}
			return taskRun;
		}
		
		public static TaskRunEventArgs GetCloudToLocalEventMapped(SQLiteConnection dbc, TaskRunEventArgs taskRunEventArgs)
		{
			// Create events that carry the device-unreachable state skip mapping and return as
			// they are.
			if (taskRunEventArgs.HasDeviceUnreachableState && taskRunEventArgs.Operation == TaskRunOperationType.Create)
			{
				return taskRunEventArgs;
			}
			
			//cloud->local
			var cloudTaskRunUuid = taskRunEventArgs.TaskRunUuid;
			var syncMap = dbc.Find<TaskRunSyncMap>(map => map.CloudTaskRunUuid == cloudTaskRunUuid);
			// Create and Update replace the embedded TaskRun's uuid and header. UpdateState only
			// rewrites Message.TaskRunUuid. Any other operation is left unchanged even when a
			// mapping exists.
			if (syncMap != null && syncMap.LocalTaskRunHeader != null)
				switch (taskRunEventArgs.Operation)
				{
					case TaskRunOperationType.Create or TaskRunOperationType.Update:
						taskRunEventArgs.TaskRun.Uuid = syncMap.LocalTaskRunUuid;
						taskRunEventArgs.TaskRun.Header = TaskRunHeader.Deserialize(syncMap.LocalTaskRunHeader);
						break;
					case TaskRunOperationType.UpdateState:
						taskRunEventArgs.Message.TaskRunUuid = syncMap.LocalTaskRunUuid;
						break;
				}
			return taskRunEventArgs;
		}
		
		public static TaskRunEventArgs GetLocalToCloudEventMapped(SQLiteConnection dbc, TaskRunEventArgs taskRunEventArgs)
		{
			//local->cloud
			var localTaskRunUuid = taskRunEventArgs.TaskRunUuid;
			// This is the reverse direction. Unlike the cloud-to-local method, it has no
			// device-unreachable exemption, so every operation is looked up.
			var syncMap = dbc.Find<TaskRunSyncMap>(map => map.LocalTaskRunUuid == localTaskRunUuid);
			if (syncMap != null && syncMap.CloudTaskRunHeader != null)
				switch (taskRunEventArgs.Operation)
				{
					case TaskRunOperationType.Create or TaskRunOperationType.Update:
						taskRunEventArgs.TaskRun.Uuid = syncMap.CloudTaskRunUuid;
						taskRunEventArgs.TaskRun.Header = TaskRunHeader.Deserialize(syncMap.CloudTaskRunHeader);
						break;
					case TaskRunOperationType.UpdateState:
						taskRunEventArgs.Message.TaskRunUuid = syncMap.CloudTaskRunUuid;
						break;
				}
			return taskRunEventArgs;
		}
	}
}
