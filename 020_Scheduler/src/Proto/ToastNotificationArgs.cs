/*
 * Describes a toast notification (text, an integer level and a handled flag) and reads or writes
 * it as protocol buffer bytes with SilentOrbit's ProtocolParser. Because it is a class, the
 * parameterless overloads create a new instance and the others fill one the caller passes,
 * overwriting only the fields found in the input. Three loops stop at end of stream, at a varint
 * length prefix, or at a given length, and unknown fields are skipped.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Scheduler.Proto {
  public class ToastNotificationArgs {
    public string Message { get; set; } // field ID = 1

    public int Level { get; set; } // field ID = 2

    public bool Handled { get; set; } // field ID = 3

    public static ToastNotificationArgs Deserialize(Stream stream) {
      var instance = new ToastNotificationArgs();
      Deserialize(stream, instance);
      return instance;
    }

    public static ToastNotificationArgs DeserializeLengthDelimited(Stream stream) {
      var instance = new ToastNotificationArgs();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static ToastNotificationArgs DeserializeLength(Stream stream, int length) {
      var instance = new ToastNotificationArgs();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static ToastNotificationArgs Deserialize(byte[] buffer) {
      var instance = new ToastNotificationArgs();
      using (var ms = new MemoryStream(buffer)) {
        Deserialize(ms, instance);
      }
      return instance;
    }

    public static ToastNotificationArgs Deserialize(byte[] buffer, ToastNotificationArgs instance) {
      using (var ms = new MemoryStream(buffer)) {
        Deserialize(ms, instance);
      }
      return instance;
    }

    /// <summary>
    /// Reads to the end of the stream; a stream with no bytes returns the instance unchanged.
    /// </summary>
    public static ToastNotificationArgs Deserialize(Stream stream, ToastNotificationArgs instance) {
      while (true) {
        int keyByte = stream.ReadByte();
        if (keyByte == -1) {
          break;
        }
        // Tag 10 is field 1 as a length-prefixed string; 16 and 24 are fields 2 and 3 as varints.
        // The Level varint is read as 64 bits and cast to int, which keeps only the low 32 bits.
        switch (keyByte) {
          case 10: // field 1
            instance.Message = ProtocolParser.ReadString(stream);
            continue;
          case 16: // field 2
            instance.Level = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 24: // field 3
            instance.Handled = ProtocolParser.ReadBool(stream);
            continue;
        }
        // For an unknown key, ReadKey decodes the rest of it and SkipKey drops its value; field 0
        // cannot occur in valid data and throws.
        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0) {
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        }
        ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static ToastNotificationArgs DeserializeLengthDelimited(Stream stream, ToastNotificationArgs instance) {
      // The end position is the varint length plus the Position after it. Overrunning it throws,
      // and running out of stream first throws EndOfStreamException.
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
            instance.Message = ProtocolParser.ReadString(stream);
            continue;
          case 16: // field 2
            instance.Level = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 24: // field 3
            instance.Handled = ProtocolParser.ReadBool(stream);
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

    public static ToastNotificationArgs DeserializeLength(Stream stream, int length, ToastNotificationArgs instance) {
      // The caller gives the length, so no prefix is read.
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
            instance.Message = ProtocolParser.ReadString(stream);
            continue;
          case 16: // field 2
            instance.Level = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 24: // field 3
            instance.Handled = ProtocolParser.ReadBool(stream);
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
    /// Message is skipped when null, but Level and Handled are always written, even as 0 and false.
    /// Level is cast straight to ulong: -1 becomes 0xFFFFFFFFFFFFFFFF, a ten-byte varint, and the
    /// reader's cast to int turns it back into -1.
    /// </summary>
    public static void Serialize(Stream stream, ToastNotificationArgs instance) {
      string message = instance.Message;
      if (message != null) {
        stream.WriteByte(10);
        ProtocolParser.WriteString(stream, message);
      }
      stream.WriteByte(16);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.Level);
      stream.WriteByte(24);
      ProtocolParser.WriteBool(stream, instance.Handled);
    }

    /// <summary>
    /// ToArray copies the bytes out before the stream from RecyclableMemoryStreamManager is
    /// disposed.
    /// </summary>
    public static byte[] SerializeToBytes(ToastNotificationArgs instance) {
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
