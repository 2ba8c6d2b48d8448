using vim;

namespace ralveto
{
	public enum SchedulerState
	{
		Undefined,
		Old,
		New,
		Elevated, // the scheduler app (030): running with administrator rights
	}

	public interface ISceneWithOldTask
	{
		string external_uuid { get; }
		/// <summary>
		/// The update_db flag decides whether the change is also written to the database.
		/// </summary>
		bool ImportLocalUpdate(ImportLocalLocation oldTaskTaskSettings, bool update_db = true);
		ImportLocalLocation import_local { get; }
	}
}
