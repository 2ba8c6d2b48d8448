/*
 * Defines a ping message that holds only a host name and converts it to and from protocol buffer
 * bytes with ProtocolParser. The convenience overloads create or take an instance and reach one of
 * three loops, which stop at end of stream, at a varint length prefix, or at a caller-supplied
 * length. With only one known field, the loops test the tag byte with if/else instead of a switch.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Scheduler.Proto.Web {
  public class Ping {
    public string HostName { get; set; } // field ID = 1

    public static Ping Deserialize(Stream stream) {
      var instance = new Ping();
      Deserialize(stream, instance);
      return instance;
    }

    public static Ping DeserializeLengthDelimited(Stream stream) {
      var instance = new Ping();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static Ping DeserializeLength(Stream stream, int length) {
      var instance = new Ping();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static Ping Deserialize(byte[] buffer) {
      var instance = new Ping();
      using (var ms = new MemoryStream(buffer)) {
        Deserialize(ms, instance);
      }
      return instance;
    }

    public static Ping Deserialize(byte[] buffer, Ping instance) {
      using (var ms = new MemoryStream(buffer)) {
        Deserialize(ms, instance);
      }
      return instance;
    }

    /// <summary>
    /// Consumes the whole stream; an empty stream leaves HostName as it was, which is null for a
    /// new instance.
    /// </summary>
    public static Ping Deserialize(Stream stream, Ping instance) {
      while (true) {
        int keyByte = stream.ReadByte();
        if (keyByte == -1) {
          break;
        }
        // Tag 10 is field 1 with wire type 2 (a length-prefixed string), and a second occurrence
        // replaces the first. Any other byte begins a key that is decoded and skipped, with field
        // 0 rejected.
        if (keyByte == 10) { // field 1
          instance.HostName = ProtocolParser.ReadString(stream);
        } else {
          var key = ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0) {
            throw new IOException("Invalid field id: 0, something went wrong in the stream");
          }
          ProtocolParser.SkipKey(stream, key);
        }
      }
      return instance;
    }

    public static Ping DeserializeLengthDelimited(Stream stream, Ping instance) {
      // A zero prefix makes limit equal the current Position, so the loop exits at once and
      // HostName stays unchanged.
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
        if (keyByte == 10) { // field 1
          instance.HostName = ProtocolParser.ReadString(stream);
        } else {
          var key = ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0) {
            throw new IOException("Invalid field id: 0, something went wrong in the stream");
          }
          ProtocolParser.SkipKey(stream, key);
        }
      }
      return instance;
    }

    public static Ping DeserializeLength(Stream stream, int length, Ping instance) {
      // Same bounds check, with the length given by the caller.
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
        if (keyByte == 10) { // field 1
          instance.HostName = ProtocolParser.ReadString(stream);
        } else {
          var key = ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0) {
            throw new IOException("Invalid field id: 0, something went wrong in the stream");
          }
          ProtocolParser.SkipKey(stream, key);
        }
      }
      return instance;
    }

    /// <summary>
    /// A null HostName writes nothing, giving an empty message that decodes back to null; an empty
    /// string is still written as field 1.
    /// </summary>
    public static void Serialize(Stream stream, Ping instance) {
      string hostName = instance.HostName;
      if (hostName != null) {
        stream.WriteByte(10);
        ProtocolParser.WriteString(stream, hostName);
      }
    }

    /// <summary>
    /// ToArray copies the bytes out before the stream is disposed.
    /// </summary>
    public static byte[] SerializeToBytes(Ping instance) {
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
