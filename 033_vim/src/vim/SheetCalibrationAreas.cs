/*
 * Encodes a list of calibration areas as a protobuf message whose only field, tag 10, is repeated.
 * Each occurrence holds one length-delimited SheetCalibrationArea. The readers append one element
 * per occurrence, in stream order. They create the list first if it is null, so a decoded instance
 * never has a null list. Writing emits one length-prefixed entry per element, and nothing at all
 * for a null or empty list.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace vim {
  public partial class SheetCalibrationAreas {
    /// <summary>
    /// May be null on an instance built directly. Every reader sets it to an empty list before
    /// reading, and Serialize treats null as no elements.
    /// </summary>
    public List<vim.SheetCalibrationArea> list;
    public static SheetCalibrationAreas Deserialize(System.IO.Stream stream)
    {
      var instance = new SheetCalibrationAreas();
      Deserialize(stream, instance);
      return instance;
    }

    public static SheetCalibrationAreas DeserializeLengthDelimited(System.IO.Stream stream)
    {
      var instance = new SheetCalibrationAreas();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static SheetCalibrationAreas DeserializeLength(System.IO.Stream stream, int length)
    {
      var instance = new SheetCalibrationAreas();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static SheetCalibrationAreas Deserialize(byte[] buffer)
    {
      var instance = new SheetCalibrationAreas();
      using(var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Appends to instance.list rather than replacing it. Decoding into an instance that already
    /// holds areas keeps them ahead of the new ones.
    /// </summary>
    public static SheetCalibrationAreas Deserialize(byte[] buffer, SheetCalibrationAreas instance)
    {
      using(var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static SheetCalibrationAreas Deserialize(System.IO.Stream stream, SheetCalibrationAreas instance)
    {
      if(instance.list == null)
        instance.list = new List<vim.SheetCalibrationArea>();
      while(true)
      {
        var key = stream.ReadByte();
        if(key == -1)
          break;

        switch (key)
        {
          case 10:
            // Each element reads its own length prefix and stops at its limit, so one entry cannot
            // consume the next entry's tag.
            instance.list.Add(SheetCalibrationArea.DeserializeLengthDelimited(stream));
            break;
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

    public static SheetCalibrationAreas DeserializeLengthDelimited(System.IO.Stream stream, SheetCalibrationAreas instance)
    {
      // The list is created before the length is read, so even a zero-length message yields an
      // empty list.
      if(instance.list == null)
        instance.list = new List<vim.SheetCalibrationArea>();
      long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      return DeserializeLength(stream, (int)length, instance);
    }

    public static SheetCalibrationAreas DeserializeLength(System.IO.Stream stream, int length, SheetCalibrationAreas instance)
    {
      if(instance.list == null)
        instance.list = new List<vim.SheetCalibrationArea>();
      // Example: a length of 58 holds exactly two 29-byte entries, and the loop stops when
      // Position reaches start + 58.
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
            instance.list.Add(SheetCalibrationArea.DeserializeLengthDelimited(stream));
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

    public static void Serialize(System.IO.Stream stream, SheetCalibrationAreas instance)
    {
      if(instance.list != null)
      {
        foreach(var element in instance.list)
        {
          // Each element costs one tag byte, a varint length and the element's bytes. A 27-byte
          // area takes 29 bytes, so two areas take 58.
          stream.WriteByte(10);
          using(var msElement = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
            vim.SheetCalibrationArea.Serialize(msElement, element);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)msElement.Length);
            msElement.WriteTo(stream);
          }
        }
      }
    }

    /// <summary>
    /// A null or empty list gives an empty array, and Deserialize turns that back into an empty
    /// list.
    /// </summary>
    public static byte[] SerializeToBytes(SheetCalibrationAreas instance)
    {
      using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }

  }

}
