/*
 * Converts a request carrying an identifier, a list of selected entities, a visual operation and
 * optional common arguments to and from the protocol buffers wire format. The three reading loops
 * share one set of tag cases and differ only in where they stop: end of stream, a varint length
 * prefix, or a caller-given byte count. Before reading, each loop makes sure Selected exists and
 * resets VisualOperation, so an instance can be read into directly. Entities are appended one
 * record at a time, and Serialize writes each entity as its own length-prefixed record.
 */
using System.Collections.Generic;
using System.IO;

namespace vim.Switchback
{
  public partial class FromClash_Request
  {
    #region Public Properties

    /// <summary>
    ///  optional
    /// </summary>
    public CommonArgs CommonArgs;

    /// <summary>
    ///  required
    /// </summary>
    public string Guid { get; set; }

    /// <summary>
    ///  required 1...n
    /// </summary>
    public List<Entity> Selected { get; set; }

    /// <summary>
    ///  required
    /// </summary>
    public VisualOperation VisualOperation { get; set; }
    #endregion

    #region Factory Methods

    #region Stream Factories

    /// <summary>
    /// Reads until end of stream, so the stream must contain only this message.
    /// </summary>
    public static FromClash_Request Deserialize(Stream stream)
    {
      var instance = new FromClash_Request();
      FromClash_Request.Deserialize(stream, instance);
      return instance;
    }

    /// <summary>
    /// Reads a varint byte count first and stops exactly at that many bytes.
    /// </summary>
    public static FromClash_Request DeserializeLengthDelimited(Stream stream)
    {
      var instance = new FromClash_Request();
      FromClash_Request.DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    /// <summary>
    /// Bounded by a byte count the caller already knows; no prefix is read from the stream.
    /// </summary>
    public static FromClash_Request DeserializeLength(Stream stream, int length)
    {
      var instance = new FromClash_Request();
      FromClash_Request.DeserializeLength(stream, length, instance);
      return instance;
    }
    #endregion

    #region Buffer Factories

    /// <summary>
    /// The whole array is one message with no length prefix.
    /// </summary>
    public static FromClash_Request Deserialize(byte[] buffer)
    {
      var instance = new FromClash_Request();
      using (var ms = new MemoryStream(buffer))
        FromClash_Request.Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Reads into the given instance, so its existing Selected entries stay and newly read entities
    /// are added after them.
    /// </summary>
    public static FromClash_Request Deserialize(byte[] buffer, FromClash_Request instance)
    {
      using (var ms = new MemoryStream(buffer))
        FromClash_Request.Deserialize(ms, instance);
      return instance;
    }

    public static FromClash_Request Deserialize(Stream stream, FromClash_Request instance)
    {
      // An existing list is reused, so reading into an instance that already has entities appends
      // to them rather than replacing them.
      if (instance.Selected == null)
        instance.Selected = new List<Entity>();
      // VisualOperation is reset to Pass on every call, so a message without field 3 yields Pass
      // even on a reused instance, while Guid and CommonArgs keep their old values when absent.
      instance.VisualOperation = VisualOperation.Pass;
      while (true)
      {
        // Returns -1 at end of stream; any other value starts a tag of (field number << 3) | wire
        // type.
        var b = stream.ReadByte();
        switch (b)
        {
          case -1:
            return instance;
          // Tag 10 = (1 << 3) | 2: the Guid string.
          case 10:
            instance.Guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          // Tag 18 = (2 << 3) | 2: one entity per record, so three records add three entries to
          // Selected.
          case 18:
            instance.Selected.Add(Entity.DeserializeLengthDelimited(stream));
            continue;
          // Tag 24 = (3 << 3) | 0: a varint cast straight to the enum, so a number with no named
          // member is kept as is.
          case 24:
            instance.VisualOperation = (VisualOperation) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          // Tag 34 = (4 << 3) | 2. CommonArgs is passed by ref, which C# allows because it is a
          // field, so the nested reader writes into this member directly.
          case 34:
            vim.Switchback.CommonArgs.DeserializeLengthDelimited(stream, ref instance.CommonArgs);
            continue;
          // Unknown fields are decoded by ReadKey and skipped by SkipKey according to their wire
          // type instead of failing the read.
          default:
            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) b, stream);
            if (key.Field == 0)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
          // Field number 0 never occurs in valid data, so this byte means the reader has lost its
          // place.
          case 0:
            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        }
      }
    }

    public static FromClash_Request DeserializeLengthDelimited(Stream stream, FromClash_Request instance)
    {
      if (instance.Selected == null)
        instance.Selected = new List<Entity>();
      instance.VisualOperation = VisualOperation.Pass;
      // The prefix counts bytes from the current position; adding Position gives the absolute
      // offset where this message ends.
      long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // Example: prefix 20 with Position 3 after it gives limit 23; fields are read while
        // Position is under 23.
        if (stream.Position < limit)
        {
          int b = stream.ReadByte();
          switch (b)
          {
            // The stream ended inside the declared length, so the message is incomplete.
            case -1:
              throw new System.IO.EndOfStreamException();
            case 10:
              instance.Guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 18:
              instance.Selected.Add(Entity.DeserializeLengthDelimited(stream));
              continue;
            case 24:
              instance.VisualOperation = (VisualOperation) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 34:
              vim.Switchback.CommonArgs.DeserializeLengthDelimited(stream, ref instance.CommonArgs);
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
        // A field whose data crosses the limit leaves Position past it, and that is treated as an
        // error rather than a finished message.
        if (stream.Position != limit)
          throw new System.InvalidOperationException("Read past max limit");
        break;
      }
      return instance;
    }

    /// <summary>
    /// Same preparation and bounded loop as the length-delimited reader, with the byte count
    /// supplied by the caller.
    /// </summary>
    public static FromClash_Request DeserializeLength(Stream stream, int length, FromClash_Request instance)
    {
      if (instance.Selected == null)
        instance.Selected = new List<Entity>();
      instance.VisualOperation = VisualOperation.Pass;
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
              instance.Guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 18:
              instance.Selected.Add(Entity.DeserializeLengthDelimited(stream));
              continue;
            case 24:
              instance.VisualOperation = (VisualOperation) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 34:
              vim.Switchback.CommonArgs.DeserializeLengthDelimited(stream, ref instance.CommonArgs);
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
    /// Writes fields 1 to 4 in order; Guid is skipped when null and Selected when null, while
    /// VisualOperation and CommonArgs are always written.
    /// </summary>
    public static void Serialize(Stream stream, FromClash_Request instance)
    {
      #region Guid

      if (instance.Guid != null)
      {
        stream.WriteByte(10); // 1, LengthDelimited
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Guid);
      }
      #endregion

      #region Selected

      // A null list writes nothing, and an empty list also writes nothing, so the two read back
      // the same way: as an empty list.
      if (instance.Selected != null)
      {
        foreach (Entity kvI in instance.Selected)
        {
          stream.WriteByte(18); // 2, LengthDelimited
          // Each entity goes into its own pooled buffer, because its byte length has to be written
          // before its bytes.
          using (var kvMs = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
            Entity.Serialize(kvMs, kvI);
            uint kvLength = (uint)kvMs.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, kvLength);
            kvMs.WriteTo(stream);
          }
        }
      }
      #endregion

      #region VisualOperation
      // Always written, even when it holds Pass.
      stream.WriteByte(24); // 3, Varint
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.VisualOperation);
      #endregion

      #region CommonArgs
      // Always written, even when CommonArgs holds its default value.
      stream.WriteByte(34); // 4, LengthDelimited
      using (var kvMs = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        vim.Switchback.CommonArgs.Serialize(kvMs, instance.CommonArgs);
        uint kvLength = (uint)kvMs.Length;
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, kvLength);
        kvMs.WriteTo(stream);
      }
      #endregion

    }

    /// <summary>
    /// Helper for serializing into byte array.
    /// NOTE: While it's handy method its does not give you any performance due to double-buffering
    /// </summary>
    public static byte[] SerializeToBytes(FromClash_Request instance)
    {
      // ToArray copies the pooled buffer into a new array before the buffer is disposed and
      // returned to the pool.
      using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
    #endregion

  }

}
