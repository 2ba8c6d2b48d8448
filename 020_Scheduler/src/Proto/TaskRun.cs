/*
 * Models one task run (identifier, region, header and state) and converts it to and from protocol
 * buffer bytes through SilentOrbit's ProtocolParser. Every Deserialize overload funnels into one
 * of three loops that differ only in where they stop: end of stream, a varint length prefix, or a
 * caller-given length. Each loop fills the fields of a struct passed by ref, so fields absent from
 * the input keep their earlier values. Serialize writes the fields back in tag order, and the
 * equality helpers compare this run against a second TaskRun passed as cloud.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;
using SilentOrbit.ProtocolBuffers;

namespace Scheduler.Proto {
  public struct TaskRun {
    string _uuid;
    public string Uuid {
      get {
        return _uuid;
      }
      set {
        _uuid = value;
      }
    }

    string _region;
    public string Region {
      get {
        return _region;
      }
      set {
        _region = value;
      }
    }

    public TaskRunHeader Header;

    public TaskRunState State;

    /// <summary>
    /// A Region of "" counts the same as null, so a run decoded without field 2 is never cloud.
    /// </summary>
    public bool IsCloud => !string.IsNullOrEmpty(Region);

    public bool IsCloudHeadEquals(in TaskRun cloud) {
      return Header.IsCloudEquals(cloud.Header);
    }

    /// <summary>
    /// Compares only these six State members; Uuid, Region and Header are ignored. The static
    /// string.Equals is ordinal and treats two nulls as equal.
    /// </summary>
    public bool IsCloudStateEquals(in TaskRun cloud) {
      return
        string.Equals(State.WorkerEmail, cloud.State.WorkerEmail)
        && State.State == cloud.State.State
        && State.StartTime == cloud.State.StartTime
        && State.EndTime == cloud.State.EndTime
        && string.Equals(State.ErrorMessage, cloud.State.ErrorMessage)
        && State.ModifiedAt == cloud.State.ModifiedAt;
    }

    /// <summary>
    /// Consumes the stream to its end, so it suits only a stream that holds this one message and
    /// nothing after it.
    /// </summary>
    public static TaskRun Deserialize(Stream stream) {
      var instance = default(TaskRun);
      Deserialize(stream, ref instance);
      return instance;
    }

    public static TaskRun DeserializeLengthDelimited(Stream stream) {
      var instance = default(TaskRun);
      DeserializeLengthDelimited(stream, ref instance);
      return instance;
    }

    public static TaskRun DeserializeLength(Stream stream, int length) {
      var instance = default(TaskRun);
      DeserializeLength(stream, length, ref instance);
      return instance;
    }

    public static TaskRun Deserialize(byte[] buffer) {
      var instance = default(TaskRun);
      using (var ms = new MemoryStream(buffer)) {
        Deserialize(ms, ref instance);
      }
      return instance;
    }

    /// <summary>
    /// Fields missing from the buffer keep what instance already held; the filled struct is written
    /// back through ref and also returned as a copy.
    /// </summary>
    public static TaskRun Deserialize(byte[] buffer, ref TaskRun instance) {
      using (var ms = new MemoryStream(buffer)) {
        Deserialize(ms, ref instance);
      }
      return instance;
    }

    public static TaskRun Deserialize(Stream stream, ref TaskRun instance) {
      while (true) {
        int keyByte = stream.ReadByte();
        if (keyByte == -1) {
          break;
        }
        // A tag byte is (field << 3) | wire type: 10, 18, 26 and 34 are fields 1 to 4, all with
        // wire type 2 (length-prefixed). A repeated field overwrites the earlier value, and Header
        // and State are merged in place through ref.
        switch (keyByte) {
          case 10: // field 1
            instance.Uuid = ProtocolParser.ReadString(stream);
            continue;
          case 18: // field 2
            instance.Region = ProtocolParser.ReadString(stream);
            continue;
          case 26: // field 3
            TaskRunHeader.DeserializeLengthDelimited(stream, ref instance.Header);
            continue;
          case 34: // field 4
            TaskRunState.DeserializeLengthDelimited(stream, ref instance.State);
            continue;
        }
        // Any other byte starts an unknown key, which may span more bytes; ReadKey finishes
        // decoding it and SkipKey discards its value by wire type. Field 0 is invalid in protobuf
        // and is treated as a corrupt stream.
        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0) {
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        }
        ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static TaskRun DeserializeLengthDelimited(Stream stream, ref TaskRun instance) {
      // Turns the varint byte count into an absolute end position, so the stream's Position must
      // be readable. Example: a prefix of 12 read at offset 100 leaves Position at 101, giving
      // limit 113.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true) {
        // Stopping exactly at limit ends the message; being past it means a field's value ran
        // beyond the declared length.
        if (stream.Position >= limit) {
          if (stream.Position == limit) {
            break;
          }
          throw new InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        // Here, end of stream before the limit is an error, unlike the unbounded loop where it is
        // the normal exit.
        if (keyByte == -1) {
          throw new EndOfStreamException();
        }
        switch (keyByte) {
          case 10: // field 1
            instance.Uuid = ProtocolParser.ReadString(stream);
            continue;
          case 18: // field 2
            instance.Region = ProtocolParser.ReadString(stream);
            continue;
          case 26: // field 3
            TaskRunHeader.DeserializeLengthDelimited(stream, ref instance.Header);
            continue;
          case 34: // field 4
            TaskRunState.DeserializeLengthDelimited(stream, ref instance.State);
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

    public static TaskRun DeserializeLength(Stream stream, int length, ref TaskRun instance) {
      // No prefix is read; the caller supplies the byte count.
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
            instance.Uuid = ProtocolParser.ReadString(stream);
            continue;
          case 18: // field 2
            instance.Region = ProtocolParser.ReadString(stream);
            continue;
          case 26: // field 3
            TaskRunHeader.DeserializeLengthDelimited(stream, ref instance.Header);
            continue;
          case 34: // field 4
            TaskRunState.DeserializeLengthDelimited(stream, ref instance.State);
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
    /// A null Uuid or Region is omitted (an empty string is still written); Header and State are
    /// always written, even when they hold default values.
    /// </summary>
    public static void Serialize(Stream stream, TaskRun instance) {
      string uuid = instance.Uuid;
      if (uuid != null) {
        stream.WriteByte(10);
        ProtocolParser.WriteString(stream, uuid);
      }
      string region = instance.Region;
      if (region != null) {
        stream.WriteByte(18);
        ProtocolParser.WriteString(stream, region);
      }
      stream.WriteByte(26);
      // The nested message is written to a temporary stream first because its length prefix must
      // come before its bytes.
      using (var header = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
        TaskRunHeader.Serialize(header, instance.Header);
        ProtocolParser.WriteUInt32(stream, (uint)header.Length);
        header.WriteTo(stream);
      }
      stream.WriteByte(34);
      using (var state = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
        TaskRunState.Serialize(state, instance.State);
        ProtocolParser.WriteUInt32(stream, (uint)state.Length);
        state.WriteTo(stream);
      }
    }

    public static byte[] SerializeToBytes(TaskRun instance) {
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
