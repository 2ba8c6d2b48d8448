#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace Evvirel.Clashes
{

  /// <summary>
  /// Top-level message with fields 1 to 18. Every key byte below is field number times 8 plus the
  /// wire type (0 varint, 2 length-delimited, 5 fixed32). Because this is a struct, passing it by
  /// value copies it, which is why the readers take it by ref and also return it.
  /// </summary>
  public struct SClashesTestIssueViewSettings
  {
    /// <summary>
    /// Reads everything up to the end of the stream as this one message. It starts from a default
    /// instance, so absent fields stay zero, false or null.
    /// </summary>
    public static SClashesTestIssueViewSettings Deserialize(global::System.IO.Stream stream)
    {
      // A default struct has numeric fields 0, bools false, and reference fields null.
      var instance = new SClashesTestIssueViewSettings();
      Deserialize(stream, ref instance);
      return instance;
    }

    /// <summary>
    /// Expects a varint byte count before the body, which is how Serialize writes nested messages.
    /// </summary>
    public static SClashesTestIssueViewSettings DeserializeLengthDelimited(global::System.IO.Stream stream)
    {
      var instance = new SClashesTestIssueViewSettings();
      DeserializeLengthDelimited(stream, ref instance);
      return instance;
    }

    /// <summary>
    /// For callers that already know the body size, e.g. from their own framing; no prefix is read.
    /// </summary>
    public static SClashesTestIssueViewSettings DeserializeLength(global::System.IO.Stream stream, int length)
    {
      var instance = new SClashesTestIssueViewSettings();
      DeserializeLength(stream, length, ref instance);
      return instance;
    }

    /// <summary>
    /// Wraps the whole array, so the array must hold one unprefixed message and nothing after it.
    /// </summary>
    public static SClashesTestIssueViewSettings Deserialize(byte[] buffer)
    {
      var instance = new SClashesTestIssueViewSettings();
      // The using block disposes the MemoryStream once the read loop returns.
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, ref instance);
      return instance;
    }

    /// <summary>
    /// Merges into the caller's instance: fields found in the buffer overwrite, all others keep
    /// their values. The return value is a copy of the updated struct.
    /// </summary>
    public static SClashesTestIssueViewSettings Deserialize(byte[] buffer, ref SClashesTestIssueViewSettings instance)
    {
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, ref instance);
      return instance;
    }
    /// <summary>
    /// Dispatches on the first key byte. Single-byte keys for fields 1 to 15 are matched directly.
    /// Any other byte, including the first byte of the two-byte keys for fields 16 to 18, falls to
    /// default, where ReadKey decodes the full key.
    /// </summary>
    public static SClashesTestIssueViewSettings Deserialize(global::System.IO.Stream stream, ref SClashesTestIssueViewSettings instance)
    {
      while (true)
      {
        // In this overload -1 is the normal end of the message, because there is no length limit.
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;

        switch (keyByte)
        {
          default:
            // ReadKey is given the byte already consumed and reads any continuation bytes; e.g.
            // 128 followed by 1 decodes to field 16 with wire type 0.
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            // These labels are field numbers, not key bytes as in the outer switch. So case 16
            // here is FocusCameraOnLevel, while outer case 16 (key byte 16) is field 2.
            switch (key.Field)
            {
              default:
                // Unknown field numbers are skipped according to their wire type, so messages that
                // carry extra fields still load.
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                break;
              // Field number 0 is never valid in protocol buffers, so it indicates a misaligned or
              // corrupt stream.
              case 0: throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              case 16:
                // The value is read only when the wire type is varint, the type Serialize uses for
                // field 16.
                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.FocusCameraOnLevel = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                continue;
              case 17:
                // Field 17 is written as a 4-byte fixed32 float, with key bytes 141 and 1.
                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                  break;
                instance.CameraHorizontalAngle = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                continue;
              case 18:
                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                  break;
                instance.CameraVerticalAngle = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                continue;
            }
            // The inner switch's break lands here, and this continue moves on to the next key
            // byte.
            continue;
          case 8:
            // Key 8 is field 1 as a varint. Casting the 64-bit value to int keeps the low 32 bits,
            // which also restores negative ints that Serialize wrote sign-extended; e.g. -1 is
            // written as ten bytes and read back as -1.
            instance.ClashColorSelectionA = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          // Key byte 16 is field 2 as a varint (2*8+0), not the inner switch's field 16.
          case 16:
            instance.ClashColorSelectionB = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 24:
            instance.ClashColorResolvedIgnored = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          // Key 37 is field 4 with wire type 5 (4*8+5), a 4-byte float.
          case 37:
            instance.DefaultZoomFactor = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
            continue;
          case 45:
            instance.DefaultBoxSize = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
            continue;
          case 48:
            // Key 48 is field 6 as a varint, read as a bool.
            instance.HeightIsDefinedByNeigboringLevels = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          case 56:
            instance.DefaultCameraAngle = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 66:
            // Key 66 is field 8, length-delimited (8*8+2). The nested reader consumes its own
            // length prefix and merges into IssueScreenshotSettings by ref. If field 8 appears
            // twice, the second occurrence merges over the first.
            global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.DeserializeLengthDelimited(stream, ref instance.IssueScreenshotSettings);
            continue;
          case 72:
            instance.SyncUpdateScreenshot = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 80:
            instance.SyncUpdateView = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 88:
            instance.SectionBoxFitAround = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 98:
            // Key 98 is field 12, length-delimited (12*8+2), handed by ref to that type's own
            // prefixed reader.
            vim.SearchProto.SelectionStorageItemLIIL.DeserializeLengthDelimited(stream, ref instance.SectionBoxExtendModelLIIL);
            continue;
          case 109:
            // Key 109 is field 13 fixed32 (13*8+5); key 117 below is field 14 by the same rule.
            instance.SectionBoxTopOffset = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
            continue;
          case 117:
            instance.SectionBoxBotOffset = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
            continue;
          case 120:
            // Key 120 is field 15 as a varint (15*8), the largest field number whose key fits in
            // one byte.
            instance.CameraAngle = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
        }

      }

      // Reached only when the stream runs out. The caller gets both the ref update and a returned
      // copy.
      return instance;
    }

    /// <summary>
    /// Same dispatch as the unlimited reader, but bounded by a varint size prefix, so an enclosing
    /// message can continue after this one.
    /// </summary>
    public static SClashesTestIssueViewSettings DeserializeLengthDelimited(global::System.IO.Stream stream, ref SClashesTestIssueViewSettings instance)
    {
      // The limit is a long so that adding the stream position is done in 64 bits; e.g. a prefix
      // of 20 read leaving Position at 100 gives a limit of 120.
      long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // Landing exactly on the limit ends the message. Being past it means a field ran beyond
        // the declared size, and that raises an exception instead of being accepted.
        if (stream.Position >= limit)
          if (stream.Position == limit)
            break;
          else
            throw new global::System.InvalidOperationException("Read past max limit");

        // Inside a declared length, running out of bytes is an error, unlike in the unlimited
        // reader.
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new global::System.IO.EndOfStreamException();

        switch (keyByte)
        {
          default:
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              default:
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                break;
              case 0: throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              case 16:
                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.FocusCameraOnLevel = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                continue;
              case 17:
                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                  break;
                instance.CameraHorizontalAngle = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                continue;
              case 18:
                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                  break;
                instance.CameraVerticalAngle = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                continue;
            }
            continue;
          // Repeated scalar fields just overwrite, so the last occurrence wins.
          case 8:
            instance.ClashColorSelectionA = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 16:
            instance.ClashColorSelectionB = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 24:
            instance.ClashColorResolvedIgnored = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 37:
            instance.DefaultZoomFactor = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
            continue;
          case 45:
            instance.DefaultBoxSize = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
            continue;
          case 48:
            instance.HeightIsDefinedByNeigboringLevels = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          case 56:
            instance.DefaultCameraAngle = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 66:
            // Nested readers advance the same stream, so the Position check at the top of the loop
            // counts the bytes they consumed.
            global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.DeserializeLengthDelimited(stream, ref instance.IssueScreenshotSettings);
            continue;
          case 72:
            instance.SyncUpdateScreenshot = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 80:
            instance.SyncUpdateView = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 88:
            instance.SectionBoxFitAround = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 98:
            vim.SearchProto.SelectionStorageItemLIIL.DeserializeLengthDelimited(stream, ref instance.SectionBoxExtendModelLIIL);
            continue;
          case 109:
            instance.SectionBoxTopOffset = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
            continue;
          case 117:
            instance.SectionBoxBotOffset = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
            continue;
          case 120:
            instance.CameraAngle = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
        }

      }

      return instance;
    }

    /// <summary>
    /// Like the prefixed reader, but the caller supplies the body size and no prefix is read; e.g.
    /// length 0 returns at once with the instance unchanged.
    /// </summary>
    public static SClashesTestIssueViewSettings DeserializeLength(global::System.IO.Stream stream, int length, ref SClashesTestIssueViewSettings instance)
    {
      // Position is a long, so the int length is widened before the addition.
      long limit = stream.Position + length;
      while (true)
      {
        if (stream.Position >= limit)
          if (stream.Position == limit)
            break;
          else
            throw new global::System.InvalidOperationException("Read past max limit");

        int keyByte = stream.ReadByte();
        // Hitting end of stream before the given length is used up is an error here.
        if (keyByte == -1)
          throw new global::System.IO.EndOfStreamException();

        switch (keyByte)
        {
          default:
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              default:
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                break;
              case 0: throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              case 16:
                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.FocusCameraOnLevel = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                continue;
              case 17:
                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                  break;
                instance.CameraHorizontalAngle = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                continue;
              case 18:
                if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                  break;
                instance.CameraVerticalAngle = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                continue;
            }
            continue;
          case 8:
            instance.ClashColorSelectionA = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 16:
            instance.ClashColorSelectionB = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 24:
            instance.ClashColorResolvedIgnored = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 37:
            instance.DefaultZoomFactor = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
            continue;
          case 45:
            instance.DefaultBoxSize = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
            continue;
          case 48:
            instance.HeightIsDefinedByNeigboringLevels = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          case 56:
            instance.DefaultCameraAngle = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 66:
            global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.DeserializeLengthDelimited(stream, ref instance.IssueScreenshotSettings);
            continue;
          case 72:
            instance.SyncUpdateScreenshot = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 80:
            instance.SyncUpdateView = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 88:
            instance.SectionBoxFitAround = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 98:
            vim.SearchProto.SelectionStorageItemLIIL.DeserializeLengthDelimited(stream, ref instance.SectionBoxExtendModelLIIL);
            continue;
          case 109:
            instance.SectionBoxTopOffset = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
            continue;
          case 117:
            instance.SectionBoxBotOffset = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
            continue;
          case 120:
            instance.CameraAngle = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
        }

      }

      return instance;
    }

    /// <summary>
    /// Writes all eighteen fields in ascending field-number order, including zeros and false
    /// values, so defaults are not dropped from the output. Each key is a literal byte matching the
    /// readers' cases.
    /// </summary>
    public static void Serialize(global::System.IO.Stream stream, SClashesTestIssueViewSettings instance)
    {
      stream.WriteByte(8);
      // Casting the int to ulong sign-extends negative values, so they take ten varint bytes.
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashColorSelectionA);
      stream.WriteByte(16);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashColorSelectionB);
      stream.WriteByte(24);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashColorResolvedIgnored);
      stream.WriteByte(37);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.DefaultZoomFactor);
      stream.WriteByte(45);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.DefaultBoxSize);
      stream.WriteByte(48);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.HeightIsDefinedByNeigboringLevels);
      stream.WriteByte(56);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.DefaultCameraAngle);
      stream.WriteByte(66);
      // The nested message is first written to a pooled temporary stream, because its byte length
      // has to be written before its body.
      using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.Serialize(ms, instance.IssueScreenshotSettings);
        // The buffered length is cast to uint to match the uint32 varint prefix that the readers
        // parse with ReadUInt32.
        uint SubLen = (uint)ms.Length;
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, SubLen);
        // WriteTo copies the buffered bytes after the prefix, and the using block then disposes
        // the pooled stream.
        ms.WriteTo(stream);
      }

      stream.WriteByte(72);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.SyncUpdateScreenshot);
      stream.WriteByte(80);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.SyncUpdateView);
      stream.WriteByte(88);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.SectionBoxFitAround);
      stream.WriteByte(98);
      using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        // Field 12 uses the same prefix-then-body pattern, delegated to that type's Serialize.
        vim.SearchProto.SelectionStorageItemLIIL.Serialize(ms, instance.SectionBoxExtendModelLIIL);
        uint SubLen = (uint)ms.Length;
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, SubLen);
        ms.WriteTo(stream);
      }

      stream.WriteByte(109);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.SectionBoxTopOffset);
      stream.WriteByte(117);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.SectionBoxBotOffset);
      stream.WriteByte(120);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.CameraAngle);
      // Fields 16 and up need two-byte varint keys: 16*8+0 = 128 encodes as 128 followed by 1.
      stream.Write(new byte[2] { 128, 1 }, 0, 2);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.FocusCameraOnLevel);
      // 17*8+5 = 141: the low seven bits are 13, which with the continuation bit set gives the
      // byte 141, followed by 1.
      stream.Write(new byte[2] { 141, 1 }, 0, 2);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.CameraHorizontalAngle);
      // 18*8+5 = 149 encodes as 149 followed by 1 by the same rule.
      stream.Write(new byte[2] { 149, 1 }, 0, 2);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.CameraVerticalAngle);
    }

    /// <summary>
    /// Serializes into a pooled stream and returns its contents as a new array with no length
    /// prefix, matching the byte-array Deserialize overloads.
    /// </summary>
    public static byte[] SerializeToBytes(SClashesTestIssueViewSettings instance)
    {
      using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }

    /// <summary>
    /// Nested message carried in field 8 of the outer message. Its own fields 1 to 10 use the same
    /// wrapper and reader pattern.
    /// </summary>
    public struct ScreenshotSettings
    {
      public static SClashesTestIssueViewSettings.ScreenshotSettings Deserialize(global::System.IO.Stream stream)
      {
        var instance = new SClashesTestIssueViewSettings.ScreenshotSettings();
        Deserialize(stream, ref instance);
        return instance;
      }

      /// <summary>
      /// Starts from a default instance. The outer readers use the ref overload below so they can
      /// merge into their existing field.
      /// </summary>
      public static SClashesTestIssueViewSettings.ScreenshotSettings DeserializeLengthDelimited(global::System.IO.Stream stream)
      {
        var instance = new SClashesTestIssueViewSettings.ScreenshotSettings();
        DeserializeLengthDelimited(stream, ref instance);
        return instance;
      }

      public static SClashesTestIssueViewSettings.ScreenshotSettings DeserializeLength(global::System.IO.Stream stream, int length)
      {
        var instance = new SClashesTestIssueViewSettings.ScreenshotSettings();
        DeserializeLength(stream, length, ref instance);
        return instance;
      }

      /// <summary>
      /// The array must hold exactly one unprefixed ScreenshotSettings body.
      /// </summary>
      public static SClashesTestIssueViewSettings.ScreenshotSettings Deserialize(byte[] buffer)
      {
        var instance = new SClashesTestIssueViewSettings.ScreenshotSettings();
        using (var ms = new global::System.IO.MemoryStream(buffer))
          Deserialize(ms, ref instance);
        return instance;
      }

      public static SClashesTestIssueViewSettings.ScreenshotSettings Deserialize(byte[] buffer, ref SClashesTestIssueViewSettings.ScreenshotSettings instance)
      {
        using (var ms = new global::System.IO.MemoryStream(buffer))
          Deserialize(ms, ref instance);
        return instance;
      }
      /// <summary>
      /// All ten fields have single-byte keys, so the inner switch here only skips unknown fields
      /// or rejects field 0.
      /// </summary>
      public static SClashesTestIssueViewSettings.ScreenshotSettings Deserialize(global::System.IO.Stream stream, ref SClashesTestIssueViewSettings.ScreenshotSettings instance)
      {
        while (true)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            break;

          switch (keyByte)
          {
            default:
              var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field)
              {
                default:
                  global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                  break;
                case 0: throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              continue;
            case 10:
              // Key 10 is field 1, length-delimited, merged into Appearence by ref.
              global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct.DeserializeLengthDelimited(stream, ref instance.Appearence);
              continue;
            case 16:
              instance.ClashColors = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 24:
              // Key 24 is field 3 as a varint, read as a bool; key 32 below is field 4.
              instance.TransparentA = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            case 32:
              instance.TransparentB = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            case 40:
              instance.View = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 48:
              instance.Grids = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            case 56:
              instance.MapRooms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            case 69:
              // Key 69 is field 8 as fixed32 (8*8+5).
              instance.MapZoomFactor = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
              continue;
            case 72:
              // Isolation is read as a plain int; no enum conversion happens here.
              instance.Isolation = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 80:
              instance.IsApplySectionBox = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
          }

        }

        return instance;
      }

      public static SClashesTestIssueViewSettings.ScreenshotSettings DeserializeLengthDelimited(global::System.IO.Stream stream, ref SClashesTestIssueViewSettings.ScreenshotSettings instance)
      {
        // Called from the outer readers for key 66, where the prefix covers exactly this message's
        // bytes.
        long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while (true)
        {
          // Ending exactly on the limit hands control back to the outer reader at the start of its
          // next key.
          if (stream.Position >= limit)
            if (stream.Position == limit)
              break;
            else
              throw new global::System.InvalidOperationException("Read past max limit");

          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new global::System.IO.EndOfStreamException();

          switch (keyByte)
          {
            default:
              var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field)
              {
                default:
                  global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                  break;
                case 0: throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              continue;
            case 10:
              global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct.DeserializeLengthDelimited(stream, ref instance.Appearence);
              continue;
            case 16:
              instance.ClashColors = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 24:
              instance.TransparentA = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            case 32:
              instance.TransparentB = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            case 40:
              instance.View = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 48:
              instance.Grids = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            case 56:
              instance.MapRooms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            case 69:
              instance.MapZoomFactor = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
              continue;
            case 72:
              instance.Isolation = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 80:
              instance.IsApplySectionBox = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
          }

        }

        return instance;
      }

      public static SClashesTestIssueViewSettings.ScreenshotSettings DeserializeLength(global::System.IO.Stream stream, int length, ref SClashesTestIssueViewSettings.ScreenshotSettings instance)
      {
        // The caller's length takes the place of the prefix the previous overload reads.
        long limit = stream.Position + length;
        while (true)
        {
          if (stream.Position >= limit)
            if (stream.Position == limit)
              break;
            else
              throw new global::System.InvalidOperationException("Read past max limit");

          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new global::System.IO.EndOfStreamException();

          switch (keyByte)
          {
            default:
              var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              switch (key.Field)
              {
                default:
                  global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                  break;
                case 0: throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              continue;
            case 10:
              global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct.DeserializeLengthDelimited(stream, ref instance.Appearence);
              continue;
            case 16:
              instance.ClashColors = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 24:
              instance.TransparentA = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            case 32:
              instance.TransparentB = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            case 40:
              instance.View = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 48:
              instance.Grids = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            case 56:
              instance.MapRooms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            case 69:
              instance.MapZoomFactor = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
              continue;
            case 72:
              instance.Isolation = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            case 80:
              instance.IsApplySectionBox = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
          }

        }

        return instance;
      }

      /// <summary>
      /// Writes all ten fields in order: first Appearence as a prefixed nested message, then the
      /// scalars, with no defaults left out.
      /// </summary>
      public static void Serialize(global::System.IO.Stream stream, SClashesTestIssueViewSettings.ScreenshotSettings instance)
      {
        stream.WriteByte(10);
        // Appearence is buffered first so its byte count can be written ahead of it.
        using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          global::Evvirel.Clashes.SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct.Serialize(ms, instance.Appearence);
          uint SubLen = (uint)ms.Length;
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, SubLen);
          ms.WriteTo(stream);
        }

        stream.WriteByte(16);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashColors);
        stream.WriteByte(24);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.TransparentA);
        stream.WriteByte(32);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.TransparentB);
        stream.WriteByte(40);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.View);
        stream.WriteByte(48);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.Grids);
        stream.WriteByte(56);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.MapRooms);
        stream.WriteByte(69);
        // MapZoomFactor is written as a 4-byte fixed32, matching reader key 69.
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.MapZoomFactor);
        stream.WriteByte(72);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Isolation);
        stream.WriteByte(80);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.IsApplySectionBox);
      }

      /// <summary>
      /// Returns an unprefixed body, the form the byte-array Deserialize overloads read.
      /// </summary>
      public static byte[] SerializeToBytes(SClashesTestIssueViewSettings.ScreenshotSettings instance)
      {
        using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }

      /// <summary>
      /// Innermost message: field 1 is Type as a varint, field 2 is the GUID as bytes, and field 3
      /// is a name string.
      /// </summary>
      public struct AppearenceStruct
      {
        public static SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct Deserialize(global::System.IO.Stream stream)
        {
          var instance = new SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct();
          Deserialize(stream, ref instance);
          return instance;
        }

        /// <summary>
        /// Expects the varint size prefix that ScreenshotSettings.Serialize writes before this
        /// body.
        /// </summary>
        public static SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
          var instance = new SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct();
          DeserializeLengthDelimited(stream, ref instance);
          return instance;
        }

        public static SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct DeserializeLength(global::System.IO.Stream stream, int length)
        {
          var instance = new SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct();
          DeserializeLength(stream, length, ref instance);
          return instance;
        }

        public static SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct Deserialize(byte[] buffer)
        {
          var instance = new SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct();
          using (var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, ref instance);
          return instance;
        }

        public static SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct Deserialize(byte[] buffer, ref SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct instance)
        {
          using (var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, ref instance);
          return instance;
        }
        /// <summary>
        /// Keys 18 and 26 are length-delimited (2*8+2 and 3*8+2), and ReadBytes and ReadString
        /// consume their own length prefixes.
        /// </summary>
        public static SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct Deserialize(global::System.IO.Stream stream, ref SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct instance)
        {
          while (true)
          {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              break;

            switch (keyByte)
            {
              default:
                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                  default:
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    break;
                  case 0: throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                continue;
              case 8:
                instance.Type = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 18:
                // Assigning Atguid goes through its setter, which converts the bytes into the
                // AtGUID field instead of keeping the array.
                instance.Atguid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                continue;
              case 26:
                instance.AtName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
            }

          }

          return instance;
        }

        public static SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct DeserializeLengthDelimited(global::System.IO.Stream stream, ref SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct instance)
        {
          // Bounded by the prefix written by ScreenshotSettings.Serialize for key 10.
          long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
          limit += stream.Position;
          while (true)
          {
            if (stream.Position >= limit)
              if (stream.Position == limit)
                break;
              else
                throw new global::System.InvalidOperationException("Read past max limit");

            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              throw new global::System.IO.EndOfStreamException();

            switch (keyByte)
            {
              default:
                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                  default:
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    break;
                  case 0: throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                continue;
              case 8:
                instance.Type = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 18:
                instance.Atguid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                continue;
              case 26:
                instance.AtName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
            }

          }

          return instance;
        }

        public static SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct DeserializeLength(global::System.IO.Stream stream, int length, ref SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct instance)
        {
          // The same bounded loop, with the size given by the caller.
          long limit = stream.Position + length;
          while (true)
          {
            if (stream.Position >= limit)
              if (stream.Position == limit)
                break;
              else
                throw new global::System.InvalidOperationException("Read past max limit");

            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              throw new global::System.IO.EndOfStreamException();

            switch (keyByte)
            {
              default:
                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                  default:
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    break;
                  case 0: throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                continue;
              case 8:
                instance.Type = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 18:
                instance.Atguid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                continue;
              case 26:
                instance.AtName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
            }

          }

          return instance;
        }

        /// <summary>
        /// Type is always written. The GUID bytes and the name are written only when non-null, so
        /// with a null AtName field 3 is left out and a reader keeps whatever value it had.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct instance)
        {
          stream.WriteByte(8);
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Type);
          // Each access to Atguid runs its getter, so AtGUID is converted to bytes for this check
          // and again for the write.
          if (instance.Atguid != null)
          {
            stream.WriteByte(18);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.Atguid);
          }
          if (instance.AtName != null)
          {
            stream.WriteByte(26);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.AtName);
          }
        }

        public static byte[] SerializeToBytes(SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct instance)
        {
          using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
            Serialize(ms, instance);
            return ms.ToArray();
          }
        }

        // Type's values as the view settings' appearance dropdown stores them (0 is all white)
        public enum TypeEnum
        {
          AllInvisible = 1,
          Scheme = 2,
        }

        /// <summary>
        /// Kept as int so it round-trips through the varint field; the enum above names values for
        /// it.
        /// </summary>
        public int Type { get; set; }
        public string AtName { get; set; }
        /// <summary>
        /// Byte form of AtGUID used for the wire format; both directions convert through Utils
        /// instead of storing an array.
        /// </summary>
        public byte[] Atguid
        {
          get
          {
            return Utils.toBytes(AtGUID);
          }
          set
          {
            AtGUID = Utils.fromBytes(value);
          }
        }
        /// <summary>
        /// The actual storage behind Atguid, kept as a public field.
        /// </summary>
        public global::System.Guid AtGUID;
      }
      /// <summary>
      /// Public field rather than property so the readers can pass it by ref, which C# does not
      /// allow for properties.
      /// </summary>
      public SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct Appearence;
      public int ClashColors { get; set; }
      public bool TransparentA { get; set; }
      public bool TransparentB { get; set; }
      public int View { get; set; }
      public bool Grids { get; set; }
      public bool MapRooms { get; set; }
      public float MapZoomFactor { get; set; }
      public int Isolation { get; set; }
      public bool IsApplySectionBox { get; set; }

      // Isolation's values as the isolation radio group stores them
      public enum IsolationEnum
      {
        None = 0,
        Isolate = 1,
      }
    }
    public int ClashColorSelectionA { get; set; }
    public int ClashColorSelectionB { get; set; }
    public int ClashColorResolvedIgnored { get; set; }
    public float DefaultZoomFactor { get; set; }
    public float DefaultBoxSize { get; set; }
    public bool HeightIsDefinedByNeigboringLevels { get; set; }
    public int DefaultCameraAngle { get; set; }
    /// <summary>
    /// A field for the same ref reason as Appearence; the struct value is embedded here, not
    /// referenced.
    /// </summary>
    public SClashesTestIssueViewSettings.ScreenshotSettings IssueScreenshotSettings;
    public int SyncUpdateScreenshot { get; set; }
    public int SyncUpdateView { get; set; }
    public int SectionBoxFitAround { get; set; }
    /// <summary>
    /// Also a field, so its reader can update it in place by ref.
    /// </summary>
    public vim.SearchProto.SelectionStorageItemLIIL SectionBoxExtendModelLIIL;
    public float SectionBoxTopOffset { get; set; }
    public float SectionBoxBotOffset { get; set; }
    public int CameraAngle { get; set; }
    /// <summary>
    /// This and the two floats below are fields 16 to 18, which have two-byte keys and are decoded
    /// in the readers' inner switch.
    /// </summary>
    public bool FocusCameraOnLevel { get; set; }
    public float CameraHorizontalAngle { get; set; }
    public float CameraVerticalAngle { get; set; }
    /// <summary>
    /// Implicit values 0 to 3 in declaration order: Changed 0, All 1, ChangedExceptManual 2, None
    /// 3.
    /// </summary>
    public enum UpdateScreenshotEnum
    {
      Changed,
      All,
      ChangedExceptManual,
      None,
    }

  }

}
#pragma warning restore CS1591, CS0612, CS3021, IDE1006
