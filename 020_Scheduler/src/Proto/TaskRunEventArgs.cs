/*
 * Carries one task-run change event: a TaskRun, a TaskRunMessage and an Operation that says which
 * of the two matters. The computed properties, marked JsonIgnore so System.Text.Json leaves them
 * out, switch on Operation to pick the run identifier or to report whether a run is attached, and
 * they throw on operation values they do not know. Cleared and ClearedTimeStamps return trimmed
 * copies of the struct. The protobuf reader and writer follow the same pattern as TaskRun's,
 * except that every decoding loop first resets Operation to Add and the writer emits all four
 * fields unconditionally.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;
using SilentOrbit.ProtocolBuffers;

namespace Scheduler.Proto {
  public struct TaskRunEventArgs {
    public TaskRun TaskRun; // field ID = 1

    public TaskRunMessage Message; // field ID = 2

    public TaskRunOperationType Operation { get; set; } // field ID = 3

    [JsonIgnore]
    public string TaskRunUuid {
      get {
        // Add and ModifyState carry the run itself, so its Uuid is used; SetMessage carries only a
        // message, whose TaskRunUuid names the target run. Any other value throws, including one
        // decoded from an unchecked integer.
        switch (Operation) {
          case TaskRunOperationType.Add:
            return TaskRun.Uuid;
          case TaskRunOperationType.SetMessage:
            return Message.TaskRunUuid;
          case TaskRunOperationType.ModifyState:
            return TaskRun.Uuid;
          default:
            throw new ArgumentOutOfRangeException(nameof(Operation),
                                                  $"Unknown operation type: {Operation}");
        }
      }
    }

    [JsonIgnore]
    public bool TaskRunExists {
      get {
        // Only SetMessage events come without a TaskRun payload, matching the choice made in
        // TaskRunUuid.
        switch (Operation) {
          case TaskRunOperationType.Add:
            return true;
          case TaskRunOperationType.SetMessage:
            return false;
          case TaskRunOperationType.ModifyState:
            return true;
          default:
            throw new ArgumentOutOfRangeException(nameof(Operation),
                                                  $"Unknown operation type: {Operation}");
        }
      }
    }

    [Obsolete("Значение поля ни локально ни в облаке не используется")] // field ID = 4
    public bool CloudFixed { get; set; }

    [JsonIgnore]
    public bool HasDeviceUnreachableState => TaskRun.State.State == TaskRunStateEnum.DeviceUnreachable;
    
    /// <summary>
    /// Builds a new struct that keeps only what the operation needs. Add keeps the whole TaskRun,
    /// SetMessage keeps the Message, and ModifyState keeps Uuid, Region and State but drops the
    /// Header. Operation and CloudFixed are always copied, and unknown operations throw
    /// NotImplementedException rather than ArgumentOutOfRangeException.
    /// </summary>
    public TaskRunEventArgs Cleared()
    {
      switch (Operation) {
        case TaskRunOperationType.Add:
          return new TaskRunEventArgs() {
                                          TaskRun    = TaskRun,
                                          Operation  = Operation,
                                          CloudFixed = CloudFixed,
                                        };
        case TaskRunOperationType.SetMessage:
          return new TaskRunEventArgs() {
                                          Message    = Message,
                                          Operation  = Operation,
                                          CloudFixed = CloudFixed,
                                        };
        case TaskRunOperationType.ModifyState:
          return new TaskRunEventArgs() {
                                          TaskRun = new TaskRun() {
                                                                    Uuid = TaskRun.Uuid,
                                                                    Region = TaskRun.Region,
                                                                    State = TaskRun.State,
                                                                  },
                                          Operation  = Operation,
                                          CloudFixed = CloudFixed,
                                        };
        default:
          throw new NotImplementedException();
      }
    }
    
    /// <summary>
    /// Assigning this to e copies the struct's fields, and the resets are made through that copy.
    /// The result has the header creation time, the state modification time and the message time
    /// set to their defaults.
    /// </summary>
    public TaskRunEventArgs ClearedTimeStamps()
    {
      TaskRunEventArgs e = this;
      e.TaskRun.Header.CreatedAt = default;
      e.TaskRun.State.ModifiedAt = default;
      e.Message.When = default;
      return e;
    }

    public static TaskRunEventArgs Deserialize(Stream stream) {
      var instance = default(TaskRunEventArgs);
      Deserialize(stream, ref instance);
      return instance;
    }

    public static TaskRunEventArgs DeserializeLengthDelimited(Stream stream) {
      var instance = default(TaskRunEventArgs);
      DeserializeLengthDelimited(stream, ref instance);
      return instance;
    }

    public static TaskRunEventArgs DeserializeLength(Stream stream, int length) {
      var instance = default(TaskRunEventArgs);
      DeserializeLength(stream, length, ref instance);
      return instance;
    }

    public static TaskRunEventArgs Deserialize(byte[] buffer) {
      var instance = default(TaskRunEventArgs);
      using (var ms = new MemoryStream(buffer)) {
        Deserialize(ms, ref instance);
      }
      return instance;
    }

    public static TaskRunEventArgs Deserialize(byte[] buffer, ref TaskRunEventArgs instance) {
      using (var ms = new MemoryStream(buffer)) {
        Deserialize(ms, ref instance);
      }
      return instance;
    }

    public static TaskRunEventArgs Deserialize(Stream stream, ref TaskRunEventArgs instance) {
      // Operation is set to Add before reading, so a message without field 3 decodes as Add
      // whatever the ref instance held; the other fields still merge into existing values.
      instance.Operation = TaskRunOperationType.Add;
      while (true) {
        int keyByte = stream.ReadByte();
        if (keyByte == -1) {
          break;
        }
        switch (keyByte) {
          case 10: // field 1
            TaskRun.DeserializeLengthDelimited(stream, ref instance.TaskRun);
            continue;
          case 18: // field 2
            TaskRunMessage.DeserializeLengthDelimited(stream, ref instance.Message);
            continue;
          // Tags 24 and 32 are fields 3 and 4 with wire type 0 (varint). The varint is narrowed to
          // int and cast to the enum with no range check, so an unknown number is stored as it is
          // and fails only later in the switch-based properties.
          case 24: // field 3
            instance.Operation = (TaskRunOperationType)(int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 32: // field 4
            instance.CloudFixed = ProtocolParser.ReadBool(stream);
            continue;
        }
        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0) {
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        }
        ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static TaskRunEventArgs DeserializeLengthDelimited(Stream stream, ref TaskRunEventArgs instance) {
      instance.Operation = TaskRunOperationType.Add;
      // The limit is the varint byte count plus the Position after it, so the stream must expose
      // Position.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true) {
        if (stream.Position >= limit) {
          if (stream.Position == limit) {
            break;
          }
          throw new InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1) {
          throw new EndOfStreamException();
        }
        switch (keyByte) {
          case 10: // field 1
            TaskRun.DeserializeLengthDelimited(stream, ref instance.TaskRun);
            continue;
          case 18: // field 2
            TaskRunMessage.DeserializeLengthDelimited(stream, ref instance.Message);
            continue;
          case 24: // field 3
            instance.Operation = (TaskRunOperationType)(int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 32: // field 4
            instance.CloudFixed = ProtocolParser.ReadBool(stream);
            continue;
        }
        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0) {
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        }
        ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static TaskRunEventArgs DeserializeLength(Stream stream, int length, ref TaskRunEventArgs instance) {
      instance.Operation = TaskRunOperationType.Add;
      // The caller supplies the length, so no prefix is read.
      long limit = stream.Position + length;
      while (true) {
        if (stream.Position >= limit) {
          if (stream.Position == limit) {
            break;
          }
          throw new InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1) {
          throw new EndOfStreamException();
        }
        switch (keyByte) {
          case 10: // field 1
            TaskRun.DeserializeLengthDelimited(stream, ref instance.TaskRun);
            continue;
          case 18: // field 2
            TaskRunMessage.DeserializeLengthDelimited(stream, ref instance.Message);
            continue;
          case 24: // field 3
            instance.Operation = (TaskRunOperationType)(int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 32: // field 4
            instance.CloudFixed = ProtocolParser.ReadBool(stream);
            continue;
        }
        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0) {
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        }
        ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    /// <summary>
    /// Unlike TaskRun, nothing here is optional: both nested messages are written even when
    /// Operation makes one of them irrelevant, each buffered first so its length can precede it.
    /// </summary>
    public static void Serialize(Stream stream, TaskRunEventArgs instance) {
      stream.WriteByte(10);
      using (var taskRun = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
        TaskRun.Serialize(taskRun, instance.TaskRun);
        ProtocolParser.WriteUInt32(stream, (uint)taskRun.Length);
        taskRun.WriteTo(stream);
      }
      stream.WriteByte(18);
      using (var message = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
        TaskRunMessage.Serialize(message, instance.Message);
        ProtocolParser.WriteUInt32(stream, (uint)message.Length);
        message.WriteTo(stream);
      }
      stream.WriteByte(24);
      // Operation goes out as (ulong)(int), so a negative value is sign-extended to a 64-bit
      // varint, and decoding casts it back to int. Example: -1 is written as ten bytes and reads
      // back as -1.
      ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.Operation);
      stream.WriteByte(32);
      ProtocolParser.WriteBool(stream, instance.CloudFixed);
    }

    /// <summary>
    /// ToArray copies the buffered bytes into a new array before the using block disposes the
    /// stream.
    /// </summary>
    public static byte[] SerializeToBytes(TaskRunEventArgs instance) {
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
