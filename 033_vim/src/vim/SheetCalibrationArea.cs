/*
 * Pairs a Rect with a calibration value and encodes both as one protobuf message. Tag 10 is field
 * 1, a length-delimited embedded Rect; tag 21 is field 2, a fixed 32-bit float. Reading mirrors
 * Rect: Deserialize reads to end of stream and DeserializeLength stops at a byte limit. Both hand
 * the embedded rectangle to Rect.DeserializeLengthDelimited. Writing serializes the Rect into a
 * temporary stream first, so its length can be written before its bytes.
 */
using System;
using System.IO;

namespace vim {
  public partial struct SheetCalibrationArea {
    public partial struct Rect {
    }
    /// <summary>
    /// A field rather than a property, so it can be passed by ref to Rect's readers and filled in
    /// place inside this struct.
    /// </summary>
    public SheetCalibrationArea.Rect rect;
    public float calibrationValue {
      get;
      set;
      }
    public static SheetCalibrationArea Deserialize(System.IO.Stream stream)
    {
      var instance = default(SheetCalibrationArea);
      Deserialize(stream, ref instance);
      return instance;
    }

    public static SheetCalibrationArea DeserializeLengthDelimited(System.IO.Stream stream)
    {
      var instance = default(SheetCalibrationArea);
      DeserializeLengthDelimited(stream, ref instance);
      return instance;
    }

    public static SheetCalibrationArea DeserializeLength(System.IO.Stream stream, int length)
    {
      var instance = default(SheetCalibrationArea);
      DeserializeLength(stream, length, ref instance);
      return instance;
    }

    public static SheetCalibrationArea Deserialize(byte[] buffer)
    {
      var instance = default(SheetCalibrationArea);
      using(var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, ref instance);
      return instance;
    }

    /// <summary>
    /// Merges into the caller's value: fields missing from the buffer keep their previous values.
    /// </summary>
    public static SheetCalibrationArea Deserialize(byte[] buffer, ref SheetCalibrationArea instance)
    {
      using(var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, ref instance);
      return instance;
    }

    public static SheetCalibrationArea Deserialize(System.IO.Stream stream, ref SheetCalibrationArea instance)
    {
      while(true)
      {
        var key = stream.ReadByte();
        if(key == -1)
          break;

        switch (key)
        {
          // Rect reads its own varint length and stops at that limit. This leaves the stream on
          // the next tag of this message. A repeated field 1 merges into the same rect.
          case 10:
            Rect.DeserializeLengthDelimited(stream, ref instance.rect);
            break;
          case 21:
            instance.calibrationValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
            break;
          // Unknown tags are skipped and field 0 is rejected, following the same rules as Rect's
          // reader.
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

    public static SheetCalibrationArea DeserializeLengthDelimited(System.IO.Stream stream, ref SheetCalibrationArea instance)
    {
      long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      return DeserializeLength(stream, (int)length, ref instance);
    }

    public static SheetCalibrationArea DeserializeLength(System.IO.Stream stream, int length, ref SheetCalibrationArea instance)
    {

      // Same bounds rule as Rect.DeserializeLength: reading must land exactly on the limit or it
      // throws.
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
        int keyByte = stream.ReadByte();
        if(keyByte == -1)
          throw new System.IO.EndOfStreamException();

        switch (keyByte)
        {
          case 10:
            Rect.DeserializeLengthDelimited(stream, ref instance.rect);
            break;
          case 21:
            instance.calibrationValue = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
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

    public static void Serialize(System.IO.Stream stream, SheetCalibrationArea instance)
    {
      // The length prefix has to be known before the Rect bytes are written, hence the temporary
      // stream. Example: the Rect is 20 bytes, so the output is tag 10, length 20 in one varint
      // byte, the 20 bytes, tag 21 and 4 float bytes, 27 bytes in all.
      stream.WriteByte(10);
      using(var msRect = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Rect.Serialize(msRect, instance.rect);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)msRect.Length);
        msRect.WriteTo(stream);
      }

      stream.WriteByte(21);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.calibrationValue);
    }

    public static byte[] SerializeToBytes(SheetCalibrationArea instance)
    {
      // Uses a pooled stream; ToArray copies the encoded bytes before it is disposed.
      using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }

  }

}
