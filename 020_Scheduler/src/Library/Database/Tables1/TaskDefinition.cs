/*
 * Defines the SQLite row classes for task definitions, task runs, their change events and
 * key-value parameters. Each proto message is split between a row with plain, often indexed
 * columns (Uuid, Region, state, time) and a body row whose byte blob holds the other fields,
 * serialized by the generated proto types. Constructors build a row from a proto, with an overload
 * that also sets Id, and Get methods copy stored values back into a proto passed by ref.
 */
using System;
using Scheduler.Proto;

namespace Scheduler.Library.Database.Tables1
{
    /// <summary>
    /// Three views of one Param table that differ only in the CLR type mapped to Value, so a
    /// parameter can be read or written by Id as a long, a blob or a string.
    /// </summary>
    [SQLite.Table("Param")]
    public class ParamAsLong
    {
        [SQLite.PrimaryKey]
        public int Id { get; set; }
        public long Value { get; set; }
    }

    [SQLite.Table("Param")]
    public class ParamAsBlob
    {
        [SQLite.PrimaryKey]
        public int Id { get; set; }
        public byte[] Value { get; set; }
    }

    [SQLite.Table("Param")]
    public class ParamAsString
    {
        [SQLite.PrimaryKey]
        public int Id { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Stores only AdditionalProperties of a task definition, serialized into Body through
    /// TaskAdditionalPropertiesDb.
    /// </summary>
    public class TaskAdditionalProperties
    {
        [SQLite.PrimaryKey]
        public long Id { get; set; }

        public byte[] Body { get; set; }

        /// <summary>
        /// A null Body leaves td untouched, so any AdditionalProperties already on it remain.
        /// </summary>
        public void Get(ref Scheduler.Proto.TaskDefinition td)
        {
            if (Body is not null)
            {
                var tdb = TaskAdditionalPropertiesDb.Deserialize(Body);
                td.AdditionalProperties = tdb.AdditionalProperties;
            }
        }

        public TaskAdditionalProperties()
        {
        }

        public TaskAdditionalProperties(in Scheduler.Proto.TaskDefinition td) : this()
        {
            var tdb = new TaskAdditionalPropertiesDb
            {
                AdditionalProperties = td.AdditionalProperties,
            };
            Body = TaskAdditionalPropertiesDb.SerializeToBytes(tdb);
        }

        public TaskAdditionalProperties(long id, in Scheduler.Proto.TaskDefinition td) : this(td)
        {
            Id = id;
        }
    }

    /// <summary>
    /// Searchable columns of a task definition; Id is generated by SQLite on insert, and Uuid is
    /// indexed for lookups.
    /// </summary>
    public class TaskDefinition
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public long Id { get; set; }

        [SQLite.Indexed]
        public string Uuid { get; set; }

        public string Region { get; set; }

        /// <summary>
        /// Produces a proto with only Uuid and Region set; the other fields come from
        /// TaskDefinitionBody.Get.
        /// </summary>
        public Scheduler.Proto.TaskDefinition ToProto()
        {
            return new Proto.TaskDefinition
            {
                Uuid = Uuid,
                Region = Region
            };
        }

        public TaskDefinition()
        {
        }

        public TaskDefinition(in Scheduler.Proto.TaskDefinition td) : this()
        {
            Uuid = td.Uuid;
            Region = td.Region;
        }

        public TaskDefinition(long id, in Scheduler.Proto.TaskDefinition td) : this(td)
        {
            Id = id;
        }
    }

    /// <summary>
    /// Keeps Header, Project, DisplayName, Alias, CustomActions and UsersNotify in one serialized
    /// blob; Uuid and Region are not in it and live on TaskDefinition.
    /// </summary>
    public class TaskDefinitionBody
    {
        [SQLite.PrimaryKey]
        public long Id { get; set; }

        public byte[] Body { get; set; }

        /// <summary>
        /// With a null Body an empty TaskDefinitionDbBody is used, so all six fields are
        /// overwritten with its defaults instead of being left as they were.
        /// </summary>
        public void Get(ref Scheduler.Proto.TaskDefinition td)
        {
            TaskDefinitionDbBody ts = new();
            if (Body is not null)
            {
                ts = TaskDefinitionDbBody.Deserialize(Body);
            }

            td.Header = ts.Header;
            td.Project = ts.Project;
            td.DisplayName = ts.DisplayName;
            td.Alias = ts.Alias;
            td.CustomActions = ts.CustomActions;
            td.UsersNotify = ts.UsersNotify;
        }

        public TaskDefinitionBody()
        {
        }

        public TaskDefinitionBody(in Scheduler.Proto.TaskDefinition td) : this()
        {
            var ts = new TaskDefinitionDbBody
            {
                Header = td.Header,
                Project = td.Project,
                DisplayName = td.DisplayName,
                Alias = td.Alias,
                CustomActions = td.CustomActions,
                UsersNotify = td.UsersNotify
            };
            Body = TaskDefinitionDbBody.SerializeToBytes(ts);
        }

        public TaskDefinitionBody(long id, in Scheduler.Proto.TaskDefinition td) : this(td)
        {
            Id = id;
        }
    }

    public class TaskDefinitionEvent : TaskDefinition
    {
        public TaskDefinitionOperationType OperationType { get; set; }

        public TaskDefinitionFields Fields { get; set; }

        /// <summary>
        /// Replaces etd.Task with a new proto holding only Uuid and Region.
        /// </summary>
        public void Get(ref TaskDefinitionEventArgs etd)
        {
            etd.Task = ToProto();
            etd.Operation = OperationType;
            etd.ModifiedFields = Fields;
        }

        public TaskDefinitionEvent()
        {
        }

        public TaskDefinitionEvent(in TaskDefinitionEventArgs etd) : base(etd.Task)
        {
            OperationType = etd.Operation;
            Fields = etd.ModifiedFields;
        }

        public TaskDefinitionEvent(long id, in TaskDefinitionEventArgs etd) : this(etd)
        {
            Id = id;
        }
    }

    public class TaskDefinitionEventBody
    {
        [SQLite.PrimaryKey]
        public long Id { get; set; }

        public byte[] Body { get; set; }

        /// <summary>
        /// When Body is present the whole etd is replaced by the decoded object, not merged field
        /// by field; with a null Body etd stays as passed.
        /// </summary>
        public void Get(ref TaskDefinitionEventArgs etd)
        {
            if (Body is not null)
            {
                etd = TaskDefinitionEventArgs.Deserialize(Body);
            }
        }

        public TaskDefinitionEventBody()
        {
        }

        public TaskDefinitionEventBody(in TaskDefinitionEventArgs etd)
        {
            Body = TaskDefinitionEventArgs.SerializeToBytes(etd);
        }

        public TaskDefinitionEventBody(long id, in TaskDefinitionEventArgs etd) : this(etd)
        {
            Id = id;
        }
    }

    /// <summary>
    /// Indexed columns let runs be found by Uuid, state and modification time without decoding a
    /// blob.
    /// </summary>
    public class TaskRun
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public long Id { get; set; }

        [SQLite.Indexed]
        public string Uuid { get; set; }

        public string Region { get; set; }

        [SQLite.Indexed]
        public TaskRunStateEnum StateEnum { get; set; }

        /// <summary>
        /// Stored as a Unix timestamp number; ModifiedAtDateTime converts to and from DateTime and
        /// is marked Ignore so it is not a column.
        /// </summary>
        [SQLite.Indexed]
        public long ModifiedAt { get; set; }

        [SQLite.Ignore]
        public DateTime ModifiedAtDateTime
        {
            get
            {
                return Constants.UnixToDateTimeConverterInstance.GetDateTime(ModifiedAt);
            }
            set
            {
                ModifiedAt = Constants.UnixToDateTimeConverterInstance.GetTimestampUtc(value);
            }
        }

        /// <summary>
        /// Copies only Uuid and Region back; state and time are kept for querying and are not
        /// restored here.
        /// </summary>
        public void Get(ref Scheduler.Proto.TaskRun tr)
        {
            tr.Uuid = Uuid;
            tr.Region = Region;
        }

        public TaskRun()
        {
        }

        /// <summary>
        /// State and modification time are taken from tr.State into the indexed columns.
        /// </summary>
        public TaskRun(in Scheduler.Proto.TaskRun tr) : this()
        {
            Uuid = tr.Uuid;
            Region = tr.Region;
            StateEnum = tr.State.State;
            ModifiedAtDateTime = tr.State.ModifiedAt;
        }

        public TaskRun(long id, in Scheduler.Proto.TaskRun tr) : this(tr)
        {
            Id = id;
        }
    }

    /// <summary>
    /// Id is not auto-incremented, so the caller supplies it when inserting.
    /// </summary>
    public class TaskRunErrorLogs
    {
        [SQLite.PrimaryKey]
        public long Id { get; set; }

        public byte[] Body { get; init; }

        public TaskRunErrorLogs()
        {
        }
    }

    public class TaskRunEvent
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public long Id { get; set; }

        [SQLite.Indexed]
        public string Uuid { get; set; }

        public string Region { get; set; }

        [SQLite.Indexed]
        public TaskRunStateEnum StateEnum { get; set; }

        [SQLite.Indexed]
        public long ModifiedAt { get; set; }

        [SQLite.Ignore]
        public DateTime ModifiedAtDateTime
        {
            get
            {
                return Constants.UnixToDateTimeConverterInstance.GetDateTime(ModifiedAt);
            }
            set
            {
                ModifiedAt = Constants.UnixToDateTimeConverterInstance.GetTimestampUtc(value);
            }
        }

        public TaskRunOperationType OperationType { get; set; }

        /// <summary>
        /// Which proto members are filled depends on OperationType: Add and Update fill Uuid and
        /// Region of etr.TaskRun, SetMessage fills etr.Message.TaskRunUuid, and any other value
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public void Get(ref TaskRunEventArgs etr)
        {
            etr.Operation = OperationType;
            switch (OperationType)
            {
                case TaskRunOperationType.Add:
                case TaskRunOperationType.Update:
                {
                    etr.TaskRun.Uuid = Uuid;
                    etr.TaskRun.Region = Region;
                    return;
                }
                case TaskRunOperationType.SetMessage:
                {
                    etr.Message.TaskRunUuid = Uuid;
                    return;
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public TaskRunEvent()
        {
        }

        /// <summary>
        /// Same dispatch as Get: Add and Update copy Uuid, Region, state and time from etr.TaskRun,
        /// while SetMessage copies only Uuid from etr.Message, leaving Region null, StateEnum at
        /// its default and ModifiedAt at 0.
        /// </summary>
        public TaskRunEvent(in TaskRunEventArgs etr) : this()
        {
            OperationType = etr.Operation;
            switch (OperationType)
            {
                case TaskRunOperationType.Add:
                case TaskRunOperationType.Update:
                {
                    Uuid = etr.TaskRun.Uuid;
                    Region = etr.TaskRun.Region;
                    StateEnum = etr.TaskRun.State.State;
                    ModifiedAtDateTime = etr.TaskRun.State.ModifiedAt;
                    return;
                }
                case TaskRunOperationType.SetMessage:
                {
                    Uuid = etr.Message.TaskRunUuid;
                    return;
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public TaskRunEvent(long id, in TaskRunEventArgs etr) : this(etr)
        {
            Id = id;
        }
    }

    /// <summary>
    /// Holds the full TaskRunEventArgs as bytes; Get swaps etd for the decoded object, or leaves it
    /// as passed when Body is null.
    /// </summary>
    public class TaskRunEventBody
    {
        [SQLite.PrimaryKey]
        public long Id { get; set; }

        public byte[] Body { get; set; }

        public void Get(ref TaskRunEventArgs etd)
        {
            if (Body is not null)
            {
                etd = TaskRunEventArgs.Deserialize(Body);
            }
        }

        public TaskRunEventBody()
        {
        }

        public TaskRunEventBody(in TaskRunEventArgs etd)
        {
            Body = TaskRunEventArgs.SerializeToBytes(etd);
        }

        public TaskRunEventBody(long id, in TaskRunEventArgs etd) : this(etd)
        {
            Id = id;
        }
    }
}
