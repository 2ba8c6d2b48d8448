/*
 * Converts a request carrying an optional marker sheet, a screen-space position, a sheet file path
 * and a focus flag to and from the protocol buffers wire format. Every reader funnels into one of
 * three loops that read a tag byte, dispatch on it to fill one member, and skip unknown fields:
 * the plain loop runs to end of stream, and the other two stop at a byte limit, either read from a
 * length prefix or given by the caller. The no-instance overloads only allocate a fresh object and
 * delegate. Serialize writes the members in field-number order, buffering each nested message
 * first so that its length can be written ahead of it.
 */
using System.IO;

namespace vim.Switchback
{
  public partial class From2d_Request
  {
    #region Public Properties

    /// <summary>
    ///  optional
    /// </summary>
    public SMarker.Sheet Sheet { get; set; }

    /// <summary>
    /// point in the sheets screen space
    /// </summary>
    public Vector2 Position;

    public string sheet_file_path { get; set; }

    /// <summary>
    ///  optional
    /// </summary>
    public bool FocusMainWindow { get; set; }
    #endregion

    #region Factory Methods

    #region Stream Factories

    /// <summary>
    /// Reads until the stream reports end, so the stream must hold nothing after this message; use
    /// the length-delimited or length-bounded readers when more data follows.
    /// </summary>
    public static From2d_Request Deserialize(Stream stream)
    {
      var instance = new From2d_Request();
      From2d_Request.Deserialize(stream, instance);
      return instance;
    }

    /// <summary>
    /// Expects a varint byte count before the message body, as written by a parent message that
    /// embeds this one.
    /// </summary>
    public static From2d_Request DeserializeLengthDelimited(Stream stream)
    {
      var instance = new From2d_Request();
      From2d_Request.DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    /// <summary>
    /// For bodies whose byte count is already known and is not stored in the stream itself.
    /// </summary>
    public static From2d_Request DeserializeLength(Stream stream, int length)
    {
      var instance = new From2d_Request();
      From2d_Request.DeserializeLength(stream, length, instance);
      return instance;
    }
    #endregion

    #region Buffer Factories

    /// <summary>
    /// The whole array is taken as one message, with no length prefix.
    /// </summary>
    public static From2d_Request Deserialize(byte[] buffer)
    {
      var instance = new From2d_Request();
      using (var ms = new MemoryStream(buffer))
        From2d_Request.Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Fills the given instance rather than a new one, so members absent from the buffer keep the
    /// values they already had.
    /// </summary>
    public static From2d_Request Deserialize(byte[] buffer, From2d_Request instance)
    {
      using (var ms = new MemoryStream(buffer))
        From2d_Request.Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Merges into instance: each field found overwrites its member or, for Sheet, merges into the
    /// existing object; a field that appears twice keeps its last value.
    /// </summary>
    public static From2d_Request Deserialize(Stream stream, From2d_Request instance)
    {
      while (true)
      {
        // ReadByte returns -1 at end of stream; otherwise the byte is the start of a field tag,
        // which is (field number << 3) | wire type.
        var b = stream.ReadByte();
        switch (b)
        {
          case -1:
            return instance;
          // Tag 10 = (1 << 3) | 2: field 1, length-delimited.
          case 10:
            // A Sheet that already exists is filled in place instead of being replaced, so
            // repeated field 1 records merge into it.
            if (instance.Sheet == null)
              instance.Sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
            else
              SMarker.Sheet.DeserializeLengthDelimited(stream, instance.Sheet);
            continue;
          // Tag 18 = (2 << 3) | 2. Position is a field and not a property because C# can only pass
          // variables by ref.
          case 18:
            Vector2.DeserializeLengthDelimited(stream, ref instance.Position);
            continue;
          // Tag 26 = (3 << 3) | 2: a length-prefixed string.
          case 26:
            instance.sheet_file_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          // Tag 32 = (4 << 3) | 0: field 4 as a varint.
          case 32:
            instance.FocusMainWindow = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          // Any other tag is an unknown field: ReadKey decodes the full tag from this byte and any
          // following varint bytes, and SkipKey moves past its payload according to its wire type,
          // so data from newer writers is still read.
          default:
            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) b, stream);
            if (key.Field == 0)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
          // Field number 0 is not valid in the format, so a zero tag byte means the stream is out
          // of step.
          case 0:
            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        }
      }
    }

    public static From2d_Request DeserializeLengthDelimited(Stream stream, From2d_Request instance)
    {
      // The prefix is relative; adding the current position turns it into an absolute end offset,
      // so stream must support Position.
      long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      // Example: a prefix of 12 read when Position reaches 5 gives limit 17, and the loop reads
      // fields until Position is 17.
      limit += stream.Position;
      while (true)
      {
        if (stream.Position < limit)
        {
          int b = stream.ReadByte();
          switch (b)
          {
            // End of stream before the declared length means the message was cut short.
            case -1:
              throw new System.IO.EndOfStreamException();
            case 10:
              if (instance.Sheet == null)
                instance.Sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
              else
                SMarker.Sheet.DeserializeLengthDelimited(stream, instance.Sheet);
              continue;
            case 18:
              Vector2.DeserializeLengthDelimited(stream, ref instance.Position);
              continue;
            case 26:
              instance.sheet_file_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 32:
              instance.FocusMainWindow = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            default:
              var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) b, stream);
              if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
            case 0:
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
          }
        }
        // Reached when Position is no longer below limit; a last field whose data ran beyond the
        // declared length leaves Position past limit, and that is rejected here.
        if (stream.Position != limit)
          throw new System.InvalidOperationException("Read past max limit");
        break;
      }
      return instance;
    }

    public static From2d_Request DeserializeLength(Stream stream, int length, From2d_Request instance)
    {
      // Same bounded loop as the length-delimited reader, but the byte count comes from the caller
      // and no prefix is read.
      long limit = stream.Position + length;
      while (true)
      {
        if (stream.Position < limit)
        {
          int b = stream.ReadByte();
          switch (b)
          {
            case -1:
              throw new System.IO.EndOfStreamException();
            case 10:
              if (instance.Sheet == null)
                instance.Sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
              else
                SMarker.Sheet.DeserializeLengthDelimited(stream, instance.Sheet);
              continue;
            case 18:
              Vector2.DeserializeLengthDelimited(stream, ref instance.Position);
              continue;
            case 26:
              instance.sheet_file_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 32:
              instance.FocusMainWindow = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            default:
              var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) b, stream);
              if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
            case 0:
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
          }
        }
        if (stream.Position != limit)
          throw new System.InvalidOperationException("Read past max limit");
        break;
      }
      return instance;
    }
    #endregion
    #endregion

    #region Serialize

    /// <summary>
    /// Writes fields in ascending number; Sheet and sheet_file_path are left out when null, while
    /// Position and FocusMainWindow are always written.
    /// </summary>
    public static void Serialize(Stream stream, From2d_Request instance)
    {
      var instanceSheet = instance.Sheet;
      if (instanceSheet != null)
      {
        // Sheet is written into a pooled buffer first because its byte length must be written
        // before its bytes.
        stream.WriteByte(10); // 1, LengthDelimited
        using (var msSheet = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          SMarker.Sheet.Serialize(msSheet, instanceSheet);
          var Sheet = (uint) msSheet.Length;
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, Sheet);
          msSheet.WriteTo(stream);
        }
      }

      // Written even when Position holds its default value, so a reader always sees field 2.
      stream.WriteByte(18); // 2, LengthDelimited
      using (var msPosition = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Vector2.Serialize(msPosition, instance.Position);
        var Position = (uint) msPosition.Length;
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, Position);
        msPosition.WriteTo(stream);
      }

      #region sheet_file_path

      // A null path writes nothing, and a reader then leaves sheet_file_path as it was, null for a
      // fresh instance.
      if (instance.sheet_file_path != null)
      {
        stream.WriteByte(26); // 3, LengthDelimited
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.sheet_file_path);
      }
      #endregion

      #region FocusMainWindow
      // Written even when false, which goes out as a single 0 byte.
      stream.WriteByte(32); // 4, Varint
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.FocusMainWindow);
      #endregion

    }

    /// <summary>
    /// Helper for serializing into byte array.
    /// NOTE: While it's handy method its does not give you any performance due to double-buffering
    /// </summary>
    public static byte[] SerializeToBytes(From2d_Request instance)
    {
      // The pooled stream is disposed once ToArray has copied its contents into the returned
      // array.
      using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
    #endregion

  }

}
