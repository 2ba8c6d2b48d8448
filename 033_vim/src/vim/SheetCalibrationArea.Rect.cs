/*
 * Reads and writes a rectangle of four floats in protobuf wire format. Each field is a fixed
 * 32-bit value. Its one-byte tag encodes the field number and wire type: 13, 21, 29 and 37 are
 * fields 1 to 4 with wire type 5. All public overloads funnel into two readers.
 * Deserialize(Stream, ref) reads until the stream ends. DeserializeLength stops at a byte limit,
 * which lets a Rect sit inside an enclosing message.
 */
using System;
using System.IO;

namespace vim {
  public partial struct SheetCalibrationArea {
    public partial struct Rect {
      public float x {
        get;
        set;
        }
      public float y {
        get;
        set;
        }
      public float width {
        get;
        set;
        }
      public float height {
        get;
        set;
        }
      public static Rect Deserialize(System.IO.Stream stream)
      {
        // Starts from default(Rect), so fields absent from the stream read as 0.
        var instance = default(Rect);
        Deserialize(stream, ref instance);
        return instance;
      }

      public static Rect DeserializeLengthDelimited(System.IO.Stream stream)
      {
        var instance = default(Rect);
        DeserializeLengthDelimited(stream, ref instance);
        return instance;
      }

      public static Rect DeserializeLength(System.IO.Stream stream, int length)
      {
        var instance = default(Rect);
        DeserializeLength(stream, length, ref instance);
        return instance;
      }

      public static Rect Deserialize(byte[] buffer)
      {
        var instance = default(Rect);
        using(var ms = new System.IO.MemoryStream(buffer))
          Deserialize(ms, ref instance);
        return instance;
      }

      /// <summary>
      /// Fills the caller's instance in place, which merges: fields missing from the buffer keep
      /// their old values. Because Rect is a struct, the return value is a copy of the result.
      /// </summary>
      public static Rect Deserialize(byte[] buffer, ref Rect instance)
      {
        using(var ms = new System.IO.MemoryStream(buffer))
          Deserialize(ms, ref instance);
        return instance;
      }

      public static Rect Deserialize(System.IO.Stream stream, ref Rect instance)
      {
        // There is no length limit, so reading stops only at end of stream. This suits a buffer
        // holding exactly one Rect, not a Rect embedded among other data.
        while(true)
        {
          var key = stream.ReadByte();
          if(key == -1)
            break;

          switch (key)
          {
            // 13 = (1 << 3) | 5, that is field 1 with wire type 5. If the same field appears
            // again, the later value overwrites the earlier one.
            case 13:
              instance.x = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
              break;
            case 21:
              instance.y = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
              break;
            case 29:
              instance.width = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
              break;
            case 37:
              instance.height = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
              break;
            // Any other tag is decoded in full, since it may span more than one byte, and its
            // value is skipped. Data written with extra fields therefore still reads. Field number
            // 0 does not exist in protobuf, so it means the stream is out of step.
            default:
              var k = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
              if(k.Field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
              SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, k);
              continue;
          }
        }

        return instance;
      }

      public static Rect DeserializeLengthDelimited(System.IO.Stream stream, ref Rect instance)
      {
        // The varint prefix gives the byte count of the embedded message that follows.
        long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        return DeserializeLength(stream, (int)length, ref instance);
      }

      public static Rect DeserializeLength(System.IO.Stream stream, int length, ref Rect instance)
      {

        // Needs a stream whose Position can be read. Example: at position 100 with length 20,
        // reading must stop exactly at 120. A value that ends past 120 raises
        // InvalidOperationException.
        long limit = stream.Position + length;
        while(true)
        {

          if(stream.Position >= limit)
          {
            if(stream.Position == limit)
              break;
            else
              throw new System.InvalidOperationException("Read past max limit");
          }
          // Running out of bytes before the limit means the message is truncated, so this throws
          // instead of stopping quietly.
          int keyByte = stream.ReadByte();
          if(keyByte == -1)
            throw new System.IO.EndOfStreamException();

          switch (keyByte)
          {
            case 13:
              instance.x = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
              break;
            case 21:
              instance.y = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
              break;
            case 29:
              instance.width = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
              break;
            case 37:
              instance.height = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
              break;
            default:
              var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              if(key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
        return instance;
      }

      public static void Serialize(System.IO.Stream stream, Rect instance)
      {
        // Zero values are written too, so the output is always 20 bytes: four tag bytes plus four
        // 4-byte floats, in field order 1 to 4.
        stream.WriteByte(13);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.x);
        stream.WriteByte(21);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.y);
        stream.WriteByte(29);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.width);
        stream.WriteByte(37);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.height);
      }

      public static byte[] SerializeToBytes(Rect instance)
      {
        // Takes a pooled stream from the library's manager. ToArray copies the bytes out before
        // the stream is disposed.
        using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }

    }
  }
}
