/*
 * Converts an issue request to and from the protocol buffers wire format: an identifier, a
 * reporter, two integers, optional camera, sheet and snapshot messages, two repeated lists and a
 * link message. Each of the three reading loops first makes sure both lists exist, then reads tag
 * bytes until end of stream, a length prefix's limit or a caller-given byte count. It assigns
 * strings and integers, merges nested messages into any object already present, appends list items
 * and skips unknown fields. Serialize writes fields 1 to 10 in order, buffering each nested
 * message to learn its length and leaving out null members except the two integers.
 */
using System.Collections.Generic;
using System.IO;

namespace vim.Switchback
{
  public partial class ToIssue_Request
  {
    #region Public Properties

    /// <summary>
    ///  required
    /// </summary>
    public string Guid { get; set; }

    /// <summary>
    ///  required
    /// </summary>
    public string Reporter { get; set; }

    /// <summary>
    ///  required
    /// </summary>
    public int Version { get; set; }

    /// <summary>
    ///  required
    /// </summary>
    public int CadHostAppId { get; set; }

    /// <summary>
    ///  optional
    /// </summary>
    public CameraSwitchback Camera { get; set; }

    /// <summary>
    ///  optional As defined in SMarker's model
    /// </summary>
    public SMarker.Sheet Sheet { get; set; }

    /// <summary>
    ///  optional As defined in SMarker's model
    /// </summary>
    public SMarker.Snapshot Snapshot { get; set; }

    /// <summary>
    ///  repeated See SearchProto for definitions
    /// </summary>
    public List<vim.SearchProto.VisualOperation> VisualOperations { get; set; }

    /// <summary>
    ///  repeated
    /// </summary>
    public List<SPlane5> SectionCuts { get; set; }

    /// <summary>
    ///  required
    /// </summary>
    public SwitchbackLink SwitchbackLink { get; set; }
    #endregion

    #region Factory Methods

    #region Stream Factories

    /// <summary>
    /// Reads to end of stream, so nothing may follow this message in the stream.
    /// </summary>
    public static ToIssue_Request Deserialize(Stream stream)
    {
      var instance = new ToIssue_Request();
      ToIssue_Request.Deserialize(stream, instance);
      return instance;
    }

    /// <summary>
    /// Reads a varint byte count and then exactly that many bytes of message.
    /// </summary>
    public static ToIssue_Request DeserializeLengthDelimited(Stream stream)
    {
      var instance = new ToIssue_Request();
      ToIssue_Request.DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    /// <summary>
    /// Bounded by a byte count the caller supplies; nothing is read for the length.
    /// </summary>
    public static ToIssue_Request DeserializeLength(Stream stream, int length)
    {
      var instance = new ToIssue_Request();
      ToIssue_Request.DeserializeLength(stream, length, instance);
      return instance;
    }
    #endregion

    #region Buffer Factories

    /// <summary>
    /// Treats the whole array as a single message with no length prefix.
    /// </summary>
    public static ToIssue_Request Deserialize(byte[] buffer)
    {
      var instance = new ToIssue_Request();
      using (var ms = new MemoryStream(buffer))
        ToIssue_Request.Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Reads into the given instance: scalars found overwrite, nested objects merge, and list items
    /// are appended to what the lists already hold.
    /// </summary>
    public static ToIssue_Request Deserialize(byte[] buffer, ToIssue_Request instance)
    {
      using (var ms = new MemoryStream(buffer))
        ToIssue_Request.Deserialize(ms, instance);
      return instance;
    }

    public static ToIssue_Request Deserialize(Stream stream, ToIssue_Request instance)
    {
      // Both lists are created only when null, so existing entries survive and new ones are
      // appended; a message without fields 8 or 9 leaves them empty on a fresh instance.
      if (instance.VisualOperations == null)
        instance.VisualOperations = new List<vim.SearchProto.VisualOperation>();
      if (instance.SectionCuts == null)
        instance.SectionCuts = new List<SPlane5>();
      while (true)
      {
        // -1 signals end of stream; otherwise the byte starts a tag of (field number << 3) | wire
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
          // Tag 18 = (2 << 3) | 2: the Reporter string.
          case 18:
            instance.Reporter = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          // Tag 24 = (3 << 3) | 0: a varint cast down to int. Under C#'s default unchecked
          // conversion this undoes the write-side cast, so -1, written as 0xFFFFFFFFFFFFFFFF,
          // reads back as -1.
          case 24:
            instance.Version = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          // Tag 32 = (4 << 3) | 0, read the same way as Version.
          case 32:
            instance.CadHostAppId = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          // Tag 42 = (5 << 3) | 2. An existing Camera is filled in place, so repeated field 5
          // records merge into one object.
          case 42:
            if (instance.Camera == null)
              instance.Camera = CameraSwitchback.DeserializeLengthDelimited(stream);
            else
              CameraSwitchback.DeserializeLengthDelimited(stream, instance.Camera);
            continue;
          // Tag 50 = (6 << 3) | 2, with the same create-or-merge handling as Camera.
          case 50:
            if (instance.Sheet == null)
              instance.Sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
            else
              SMarker.Sheet.DeserializeLengthDelimited(stream, instance.Sheet);
            continue;
          // Tag 58 = (7 << 3) | 2, with the same create-or-merge handling.
          case 58:
            if (instance.Snapshot == null)
              instance.Snapshot = SMarker.Snapshot.DeserializeLengthDelimited(stream);
            else
              SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.Snapshot);
            continue;
          // Tag 66 = (8 << 3) | 2: each record adds one item. The type is written out in full as
          // the SearchProto type, not the VisualOperation that FromClash_Request resolves from its
          // enclosing namespaces.
          case 66:
            instance.VisualOperations.Add(vim.SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
            continue;
          // Tag 74 = (9 << 3) | 2: each record appends one section plane.
          case 74:
            instance.SectionCuts.Add(SPlane5.DeserializeLengthDelimited(stream));
            continue;
          // Tag 82 = (10 << 3) | 2, with create-or-merge handling.
          case 82:
            if (instance.SwitchbackLink == null)
              instance.SwitchbackLink = vim.SwitchbackLink.DeserializeLengthDelimited(stream);
            else
              vim.SwitchbackLink.DeserializeLengthDelimited(stream, instance.SwitchbackLink);
            continue;
          // ReadKey decodes the full tag of an unknown field, and SkipKey moves past its payload
          // by wire type, so fields this class does not define do not stop the read.
          default:
            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) b, stream);
            if (key.Field == 0)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
          // Zero is not a valid field number, so a zero tag byte means the data is out of step.
          case 0:
            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        }
      }
    }

    public static ToIssue_Request DeserializeLengthDelimited(Stream stream, ToIssue_Request instance)
    {
      if (instance.VisualOperations == null)
        instance.VisualOperations = new List<vim.SearchProto.VisualOperation>();
      if (instance.SectionCuts == null)
        instance.SectionCuts = new List<SPlane5>();
      // The prefix is a count from the current position; adding Position turns it into an absolute
      // end offset, which needs a stream that reports Position.
      long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // Example: prefix 40 with Position 10 gives limit 50, and fields are read until Position
        // reaches 50.
        if (stream.Position < limit)
        {
          int b = stream.ReadByte();
          switch (b)
          {
            // The stream ended before the declared length was used up, so the message is
            // truncated.
            case -1:
              throw new System.IO.EndOfStreamException();
            case 10:
              instance.Guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 18:
              instance.Reporter = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 24:
              instance.Version = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 32:
              instance.CadHostAppId = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 42:
              if (instance.Camera == null)
                instance.Camera = CameraSwitchback.DeserializeLengthDelimited(stream);
              else
                CameraSwitchback.DeserializeLengthDelimited(stream, instance.Camera);
              continue;
            case 50:
              if (instance.Sheet == null)
                instance.Sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
              else
                SMarker.Sheet.DeserializeLengthDelimited(stream, instance.Sheet);
              continue;
            case 58:
              if (instance.Snapshot == null)
                instance.Snapshot = SMarker.Snapshot.DeserializeLengthDelimited(stream);
              else
                SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.Snapshot);
              continue;
            case 66:
              instance.VisualOperations.Add(vim.SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
              continue;
            case 74:
              instance.SectionCuts.Add(SPlane5.DeserializeLengthDelimited(stream));
              continue;
            case 82:
              if (instance.SwitchbackLink == null)
                instance.SwitchbackLink = vim.SwitchbackLink.DeserializeLengthDelimited(stream);
              else
                vim.SwitchbackLink.DeserializeLengthDelimited(stream, instance.SwitchbackLink);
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
        // If the last field's data ran beyond the declared length, Position ends past limit and
        // the message is rejected.
        if (stream.Position != limit)
          throw new System.InvalidOperationException("Read past max limit");
        break;
      }
      return instance;
    }

    /// <summary>
    /// Same list setup and bounded loop as the length-delimited reader, with the byte count
    /// supplied by the caller.
    /// </summary>
    public static ToIssue_Request DeserializeLength(Stream stream, int length, ToIssue_Request instance)
    {
      if (instance.VisualOperations == null)
        instance.VisualOperations = new List<vim.SearchProto.VisualOperation>();
      if (instance.SectionCuts == null)
        instance.SectionCuts = new List<SPlane5>();
      // Example: length 40 at Position 10 gives limit 50.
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
              instance.Reporter = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 24:
              instance.Version = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 32:
              instance.CadHostAppId = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 42:
              if (instance.Camera == null)
                instance.Camera = CameraSwitchback.DeserializeLengthDelimited(stream);
              else
                CameraSwitchback.DeserializeLengthDelimited(stream, instance.Camera);
              continue;
            case 50:
              if (instance.Sheet == null)
                instance.Sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
              else
                SMarker.Sheet.DeserializeLengthDelimited(stream, instance.Sheet);
              continue;
            case 58:
              if (instance.Snapshot == null)
                instance.Snapshot = SMarker.Snapshot.DeserializeLengthDelimited(stream);
              else
                SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.Snapshot);
              continue;
            case 66:
              instance.VisualOperations.Add(vim.SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
              continue;
            case 74:
              instance.SectionCuts.Add(SPlane5.DeserializeLengthDelimited(stream));
              continue;
            case 82:
              if (instance.SwitchbackLink == null)
                instance.SwitchbackLink = vim.SwitchbackLink.DeserializeLengthDelimited(stream);
              else
                vim.SwitchbackLink.DeserializeLengthDelimited(stream, instance.SwitchbackLink);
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
    /// Fields go out in ascending number, 1 to 10. Null strings, null nested messages and null
    /// lists are skipped, while Version and CadHostAppId are always written.
    /// </summary>
    public static void Serialize(Stream stream, ToIssue_Request instance)
    {
      #region Guid

      // When null, nothing is written and a reader leaves Guid unchanged.
      if (instance.Guid != null)
      {
        stream.WriteByte(10); // 1, LengthDelimited
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Guid);
      }
      #endregion

      #region Reporter

      if (instance.Reporter != null)
      {
        stream.WriteByte(18); // 2, LengthDelimited
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Reporter);
      }
      #endregion

      #region Version
      // Always written, even when zero. The int is widened to ulong, so a negative value,
      // sign-extended, takes the full ten varint bytes.
      stream.WriteByte(24); // 3, Varint
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.Version);
      #endregion

      #region CadHostAppId
      // Always written, with the same widening as Version.
      stream.WriteByte(32); // 4, Varint
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.CadHostAppId);
      #endregion

      // Each nested message is first serialized into a pooled buffer so that its byte length can
      // be written ahead of its bytes.
      var instanceCamera = instance.Camera;
      if (instanceCamera != null)
      {
        stream.WriteByte(42); // 5, LengthDelimited
        using (var msCamera = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          CameraSwitchback.Serialize(msCamera, instanceCamera);
          var Camera = (uint) msCamera.Length;
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, Camera);
          msCamera.WriteTo(stream);
        }
      }

      // Same buffered pattern as Camera; when null, field 6 is not written.
      var instanceSheet = instance.Sheet;
      if (instanceSheet != null)
      {
        stream.WriteByte(50); // 6, LengthDelimited
        using (var msSheet = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          SMarker.Sheet.Serialize(msSheet, instanceSheet);
          var Sheet = (uint) msSheet.Length;
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, Sheet);
          msSheet.WriteTo(stream);
        }
      }

      // Same buffered pattern; when null, field 7 is not written.
      var instanceSnapshot = instance.Snapshot;
      if (instanceSnapshot != null)
      {
        stream.WriteByte(58); // 7, LengthDelimited
        using (var msSnapshot = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          SMarker.Snapshot.Serialize(msSnapshot, instanceSnapshot);
          var Snapshot = (uint) msSnapshot.Length;
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, Snapshot);
          msSnapshot.WriteTo(stream);
        }
      }

      #region VisualOperations

      // Each item becomes its own tag 66 record; an empty list writes nothing and so reads back
      // the same as a null list.
      if (instance.VisualOperations != null)
      {
        foreach (var kvI in instance.VisualOperations)
        {
          stream.WriteByte(66); // 8, LengthDelimited
          using (var kvMs = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
            vim.SearchProto.VisualOperation.Serialize(kvMs, kvI);
            uint kvLength = (uint)kvMs.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, kvLength);
            kvMs.WriteTo(stream);
          }
        }
      }
      #endregion

      #region SectionCuts

      // Each plane becomes its own tag 74 record, with its length written ahead of it.
      if (instance.SectionCuts != null)
      {
        foreach (var kvI in instance.SectionCuts)
        {
          stream.WriteByte(74); // 9, LengthDelimited
          using (var kvMs = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
            SPlane5.Serialize(kvMs, kvI);
            uint kvLength = (uint)kvMs.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, kvLength);
            kvMs.WriteTo(stream);
          }
        }
      }
      #endregion

      // Field 10 is written last, and only when the link is present.
      var instanceSwitchbackLink = instance.SwitchbackLink;
      if (instanceSwitchbackLink != null)
      {
        stream.WriteByte(82); // 10, LengthDelimited
        using (var msSwitchbackLink = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          vim.SwitchbackLink.Serialize(msSwitchbackLink, instanceSwitchbackLink);
          var SwitchbackLink = (uint) msSwitchbackLink.Length;
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, SwitchbackLink);
          msSwitchbackLink.WriteTo(stream);
        }
      }
    }

    /// <summary>
    /// Helper for serializing into byte array.
    /// NOTE: While it's handy method its does not give you any performance due to double-buffering
    /// </summary>
    public static byte[] SerializeToBytes(ToIssue_Request instance)
    {
      // ToArray copies the serialized bytes out of the pooled buffer before it is disposed.
      using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
    #endregion

  }

}
