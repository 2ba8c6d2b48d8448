/*
 * Encodes and decodes viewer notifications in protocol buffer wire format. MsgViewer carries a
 * Code, an optional nested ProjectRef, a title, a window handle number and a positioning int, and
 * ProjectRef carries two strings. MsgViewer.Serialize writes the ProjectRef as an embedded
 * message: it serializes it into a temporary pooled stream, writes that length as a varint, then
 * copies the bytes. MsgViewer's readers take it back through
 * ProjectRef.DeserializeLengthDelimited, which reads the prefix and stops after that many bytes.
 * That nested read uses stream.Position, so decoding a message with a ProjectRef needs a stream
 * whose Position works.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace DorviLin {
  /// <summary>
  /// Two optional strings and no field that is always written. A ProjectRef with both strings null
  /// serializes to zero bytes, and when nested in MsgViewer it still gets key 18 and a length
  /// prefix of 0.
  /// </summary>
  public class ProjectRef {

    /// <summary>
    /// Field 1, key byte 10 (field 1, wire type 2); null means the field is left out.
    /// </summary>
    public string bucketName { get; set; }

    /// <summary>
    /// Field 2, key byte 18 (field 2, wire type 2); null means the field is left out.
    /// </summary>
    public string filePath { get; set; }

    /// <summary>
    /// Reads to the end of the stream, so it cannot be used for a ProjectRef embedded in a larger
    /// message; the length-delimited form handles that.
    /// </summary>
    public static ProjectRef Deserialize(global::System.IO.Stream stream)
    {
      ProjectRef instance = new ProjectRef();
      Deserialize(stream, instance);
      return instance;
    }

    public static ProjectRef DeserializeLengthDelimited(global::System.IO.Stream stream)
    {
      ProjectRef instance = new ProjectRef();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static ProjectRef DeserializeLength(global::System.IO.Stream stream, int length)
    {
      ProjectRef instance = new ProjectRef();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// The whole array is one message; an empty array gives an instance with both strings null.
    /// </summary>
    public static ProjectRef Deserialize(byte[] buffer)
    {
      ProjectRef instance = new ProjectRef();
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Fills the given instance; a string the buffer does not carry keeps its previous value.
    /// </summary>
    public static ProjectRef Deserialize(byte[] buffer, ProjectRef instance)
    {
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Has no property to reset, so decoding into a reused instance leaves bucketName and filePath
    /// as they were unless the stream sets them.
    /// </summary>
    public static ProjectRef Deserialize(global::System.IO.Stream stream, ProjectRef instance)
    {
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        switch (keyByte)
        {
          case 10:
            instance.bucketName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.filePath = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
        }
        // Unknown fields and keys longer than one byte are decoded and skipped rather than
        // rejected.
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        // Field 0 never appears in valid data, so it signals misaligned or corrupt input.
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static ProjectRef DeserializeLengthDelimited(global::System.IO.Stream stream, ProjectRef instance)
    {
      // This is the path used for a ProjectRef nested in MsgViewer. The prefix written by
      // MsgViewer.Serialize gives the body length; e.g. a 20-byte body with Position at 7 after
      // the prefix stops reading at 27, leaving the stream on the next MsgViewer field.
      long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // Ending exactly on the limit is success; passing it means a string's length crossed the
        // declared body size.
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new global::System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        // Running out of bytes before the limit means the embedded body was cut short.
        if (keyByte == -1)
          throw new global::System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.bucketName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.filePath = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
        }
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static ProjectRef DeserializeLength(global::System.IO.Stream stream, int length, ProjectRef instance)
    {
      // Caller gives the body length instead of a prefix; a length of 0 leaves the instance
      // unchanged.
      long limit = stream.Position + length;
      while (true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new global::System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new global::System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.bucketName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.filePath = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
        }
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    /// <summary>
    /// Writes only the non-null strings in field order and nothing else, so the output length is
    /// just the sum of those encoded fields.
    /// </summary>
    public static void Serialize(global::System.IO.Stream stream, ProjectRef instance)
    {
      if (instance.bucketName != null)
      {
        stream.WriteByte(10);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.bucketName);
      }
      if (instance.filePath != null)
      {
        stream.WriteByte(18);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.filePath);
      }
    }

    public static byte[] SerializeToBytes(ProjectRef instance)
    {
      // Uses a pooled stream from the parser's manager and pulls the bytes out with ToArray before
      // disposing it.
      using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }

  }

}

namespace DorviLin
{

  /// <summary>
  /// Viewer message whose code defaults to Unknown; it holds at most one ProjectRef, which is
  /// written as an embedded message.
  /// </summary>
  public class MsgViewer
  {

    public enum Code
    {
      Unknown = 0,
      ProjectOpened = 1,
      ProjectClosed = 2,
      HWND = 3,
    }

    /// <summary>
    /// Unknown is both the default and the value every MsgViewer Deserialize overload resets to
    /// before reading.
    /// </summary>
    public Code code { get; set; } = Code.Unknown;

    /// <summary>
    /// Null means field 2 is not written; when decoding into an instance that already has one, the
    /// existing object is filled in place rather than replaced.
    /// </summary>
    public ProjectRef projectRef { get; set; }

    public string projectTitle { get; set; }

    /// <summary>
    /// Field 4 varint holding all 64 bits, always written; e.g. 0 goes out as key 32 followed by
    /// the single byte 0.
    /// </summary>
    public ulong hwnd { get; set; } = 0;

    /// <summary>
    /// Field 5, always written; a negative value is cast to ulong (ten bytes on the wire) and the
    /// (int) cast on read restores it.
    /// </summary>
    public int projectPositioning { get; set; } = 0;

    public static MsgViewer Deserialize(global::System.IO.Stream stream)
    {
      MsgViewer instance = new MsgViewer();
      Deserialize(stream, instance);
      return instance;
    }

    public static MsgViewer DeserializeLengthDelimited(global::System.IO.Stream stream)
    {
      MsgViewer instance = new MsgViewer();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static MsgViewer DeserializeLength(global::System.IO.Stream stream, int length)
    {
      MsgViewer instance = new MsgViewer();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// The whole array is one message; an empty array gives code Unknown, a null projectRef and
    /// zero numbers.
    /// </summary>
    public static MsgViewer Deserialize(byte[] buffer)
    {
      MsgViewer instance = new MsgViewer();
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Fills the given instance, including its existing ProjectRef; properties other than code that
    /// the buffer does not set stay as they were.
    /// </summary>
    public static MsgViewer Deserialize(byte[] buffer, MsgViewer instance)
    {
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Key bytes used: 8 is field 1 varint, 18 is field 2 embedded message, 26 is field 3 string,
    /// 32 is field 4 varint and 40 is field 5 varint.
    /// </summary>
    public static MsgViewer Deserialize(global::System.IO.Stream stream, MsgViewer instance)
    {
      // Reset because a missing field 1 must mean Unknown; the other properties, including
      // projectRef, are not reset.
      instance.code = Code.Unknown;
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        switch (keyByte)
        {
          case 8:
            instance.code = (Code)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          // Field 2 has wire type 2, so the nested reader consumes its length prefix and exactly
          // that many bytes. A repeated field 2 merges into the same ProjectRef, with later
          // strings overwriting earlier ones.
          case 18:
            if (instance.projectRef == null)
              instance.projectRef = DorviLin.ProjectRef.DeserializeLengthDelimited(stream);
            else
              DorviLin.ProjectRef.DeserializeLengthDelimited(stream, instance.projectRef);
            continue;
          case 26:
            instance.projectTitle = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 32:
            instance.hwnd = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 40:
            instance.projectPositioning = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
        }
        // Any other key is decoded in full and skipped, so unknown fields are tolerated.
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        // Field 0 never appears in valid data, so reading stops with an error.
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static MsgViewer DeserializeLengthDelimited(global::System.IO.Stream stream, MsgViewer instance)
    {
      instance.code = Code.Unknown;
      // The prefix plus the current Position gives the absolute end of this message; e.g. prefix
      // 25 with Position then at 3 gives a limit of 28.
      long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // Exactly at the limit ends the message; past it throws, which also catches an embedded
        // ProjectRef that ran beyond this message's end.
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new global::System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        // The stream ended before the declared length was reached.
        if (keyByte == -1)
          throw new global::System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 8:
            instance.code = (Code)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          // The nested ProjectRef gets its own limit from its prefix. If that limit lies beyond
          // this message's limit, the next check above throws Read past max limit.
          case 18:
            if (instance.projectRef == null)
              instance.projectRef = DorviLin.ProjectRef.DeserializeLengthDelimited(stream);
            else
              DorviLin.ProjectRef.DeserializeLengthDelimited(stream, instance.projectRef);
            continue;
          case 26:
            instance.projectTitle = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 32:
            instance.hwnd = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 40:
            instance.projectPositioning = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
        }
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static MsgViewer DeserializeLength(global::System.IO.Stream stream, int length, MsgViewer instance)
    {
      instance.code = Code.Unknown;
      // Caller gives the length instead of a prefix; a length of 0 returns with only code reset to
      // Unknown.
      long limit = stream.Position + length;
      while (true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new global::System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new global::System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 8:
            instance.code = (Code)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 18:
            if (instance.projectRef == null)
              instance.projectRef = DorviLin.ProjectRef.DeserializeLengthDelimited(stream);
            else
              DorviLin.ProjectRef.DeserializeLengthDelimited(stream, instance.projectRef);
            continue;
          case 26:
            instance.projectTitle = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 32:
            instance.hwnd = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 40:
            instance.projectPositioning = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
        }
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    /// <summary>
    /// code, hwnd and projectPositioning are always written; projectRef and projectTitle are
    /// written only when not null.
    /// </summary>
    public static void Serialize(global::System.IO.Stream stream, MsgViewer instance)
    {
      stream.WriteByte(8);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
      if (instance.projectRef != null)
      {
        stream.WriteByte(18);
        // The nested body goes to a temporary stream first because its length has to be written
        // before it. For example, a ProjectRef with bucketName "a" and filePath "b" serializes to
        // 6 bytes, so the output gets key 18, length 6, then those bytes.
        using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          DorviLin.ProjectRef.Serialize(ms, instance.projectRef);
          // Length is written as a 32-bit varint, matching the ReadUInt32 that
          // ProjectRef.DeserializeLengthDelimited uses to read it back.
          var length = (uint)ms.Length;
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
          // Copies the temporary stream's contents after the length prefix, completing the
          // embedded field.
          ms.WriteTo(stream);
        }
      }
      if (instance.projectTitle != null)
      {
        stream.WriteByte(26);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.projectTitle);
      }
      stream.WriteByte(32);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, instance.hwnd);
      stream.WriteByte(40);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.projectPositioning);
    }

    public static byte[] SerializeToBytes(MsgViewer instance)
    {
      // Serializes into a stream from the parser's pooled manager and pulls the bytes out with
      // ToArray before the using block disposes it.
      using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }

  }

}

#pragma warning restore CS1591, CS0612, CS3021, IDE1006
