/*
 * Holds scheduler-wide constants and the shared JSON setup: day masks, version markers, SQLite
 * open flags and the database path built from SchedulerName and the working folder. The serializer
 * options are cached in a static field and built on first read with the local time zone. The Unix
 * date converter is a second static field that every GetSerializerOptions call replaces, so
 * reading UnixToDateTimeConverterInstance first forces the options to be built.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using RegionInfo = ralveto.RegionInfo;
using UserInfo = vim.UserInfo;
using Version = Scheduler.Proto.Version;
using Scheduler.Library.Tasks;
using Scheduler.Library.Wrappers;
using Scheduler.Proto;
using Scheduler.Tests;
using static ralveto.Utils;

namespace Scheduler.Library;

public static class Constants
{
	/// <summary>
	/// Passes null to RegionInfo.From when no current user is set.
	/// </summary>
	public static RegionInfo? CurrentRegion
		=> RegionInfo.From(UserInfo.CurrentUser?.ServerRegion);

	public static int InitialVersion { get; set; } = 1;

	public static readonly Version LastExportSettingsVersion =
		(Version) ExportSettingsVersion.Initial;

	public static readonly Version LastScheduleVersion =
		(Version) TaskScheduleVersion.InitialSchedule;

	public static readonly Version LastUserNotificationsVersion =
		(Version) TaskUserNotificationsVersion.InitialUserNotifications;

	public static readonly Version LastCustomActionsVersion =
		(Version) TaskCustomActionsVersion.InitialCustomActions;

	public static readonly Version LastSkipConditionsVersion =
		(Version) TaskSkipConditionsVersion.InitialSkipConditions;

	public const int MinimalSchemaDbVersion = 9;
	public const DaysOfTheWeek NoneDay = 0;
	public static string SchedulerName { get; set;} = string.Empty;
	private const string DatabaseFilename = ".scheduler.db";
	public const DayOfWeek StartOfWeek = DayOfWeek.Monday;

	/// <summary>
	/// Monday through Friday; AllDays adds Saturday and Sunday, and NoneDay is the empty mask.
	/// </summary>
	public const DaysOfTheWeek Workdays = DaysOfTheWeek.Monday | DaysOfTheWeek.Tuesday |
	                                      DaysOfTheWeek.Wednesday | DaysOfTheWeek.Thursday | DaysOfTheWeek.Friday;

	public const DaysOfTheWeek AllDays = DaysOfTheWeek.Sunday | DaysOfTheWeek.Monday | DaysOfTheWeek.Tuesday |
	                                     DaysOfTheWeek.Wednesday |
	                                     DaysOfTheWeek.Thursday | DaysOfTheWeek.Friday | DaysOfTheWeek.Saturday;

	public static readonly TimeSpan LowEdge = TimeSpan.FromMinutes(30);
	/// <summary>
	/// DateTime.MaxValue stands for a time that is never reached.
	/// </summary>
	public static DateTime Never => DateTime.MaxValue;

	/// <summary>
	/// Local time with fixed-width fields and hyphens in place of colons, so the strings sort
	/// lexically in time order and contain no colon.
	/// </summary>
	public static string SortableTimestamp => DateTime.Now.ToString("yyyy-MM-dd'T'HH-mm-ss");

	public static string DatabasePath
	{
		get
		{
			var workingFolder = GlobalConfig.WorkingFolder;
			// With SchedulerName "Main" the file is "Main.scheduler.db" inside the working folder.
			var dbPath = SchedulerName + DatabaseFilename;
			return Path.Combine(workingFolder, dbPath);
		}
	}

	/// <summary>
	/// FullMutex makes SQLite serialize use of a connection across threads; ReadWriteFlags adds
	/// Create so a missing database file is created on open.
	/// </summary>
	public const SQLite.SQLiteOpenFlags ReadOnlyFlags = SQLite.SQLiteOpenFlags.ReadOnly |
	                                                    SQLite.SQLiteOpenFlags.FullMutex;

	public const SQLite.SQLiteOpenFlags ReadWriteFlags = SQLite.SQLiteOpenFlags.ReadWrite |
	                                                     SQLite.SQLiteOpenFlags.Create | SQLite.SQLiteOpenFlags.FullMutex;

	public const string WelraRio = "WelraRio";
	private static JsonSerializerOptions? _serializerOptions;
	private static UnixToDateTimeConverter? _unixToDateTimeConverterInstance;

	/// <summary>
	/// Built once on first read with the local zone kept in sync; a later
	/// InitializeSerializerOptions call replaces the cached value.
	/// </summary>
	public static JsonSerializerOptions SerializerOptions =>
		_serializerOptions ?? (_serializerOptions = InitializeSerializerOptions(TimeZoneInfo.Local, true));

	public static UnixToDateTimeConverter UnixToDateTimeConverterInstance
	{
		get
		{
			if (_unixToDateTimeConverterInstance is null)
			{
				// Reading SerializerOptions builds the options, which assigns the converter field
				// as a side effect.
				var _ = SerializerOptions;
			}

			return _unixToDateTimeConverterInstance!;
		}
		private set => _unixToDateTimeConverterInstance = value;
	}

	public static JsonSerializerOptions InitializeSerializerOptions(TimeZoneInfo timeZone,
		bool keepTimeZoneInSyncWithLocal, bool writeIndented = false)
	{
		// Unlike GetSerializerOptions, this also stores the result as the cached options.
		return _serializerOptions = GetSerializerOptions(timeZone, keepTimeZoneInSyncWithLocal, writeIndented);
	}

	public static JsonSerializerOptions GetSerializerOptions(TimeZoneInfo timeZone,
		bool keepTimeZoneInSyncWithLocal, bool writeIndented = false)
	{
		// Assigned before the options are built, so the property read in the converter list
		// returns this new instance; a caller that only wants its own options object still
		// replaces the shared converter.
		_unixToDateTimeConverterInstance = new UnixToDateTimeConverter(timeZone, keepTimeZoneInSyncWithLocal,
			TimestampFormat.Milliseconds);

		// System.Text.Json uses the first converter whose CanConvert matches, so the flags factory
		// must come before JsonStringEnumConverter for [Flags] enums to be written as arrays. Null
		// properties are left out on write.
		var jsonSerializerOptions = new JsonSerializerOptions
		{
			WriteIndented = writeIndented,
			Converters = //NOTE: Converters order might matter if there are 2 or more converter could convert target type
			{
				UnixToDateTimeConverterInstance,
				new EnumWithFlagsJsonConverterFactory(true),
				new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true),
				new TimeSpanConverter(),
				new TaskPublicSettingsJsonConverter(),
				new LocalizedStingConverter()
			},
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
		};
		return jsonSerializerOptions;
	}
}
