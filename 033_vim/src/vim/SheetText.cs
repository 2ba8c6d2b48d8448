/*
 * Saves a block of UTF-8 text bytes to a file as a small protocol-buffer message holding a storage
 * mode and a byte payload, and loads it back. StoreToFile deflates the payload only when that
 * makes it smaller, then writes the message through Serialize. LoadFromFile reads the message
 * through Deserialize and inflates the payload when the mode is not Uncompressed. Every
 * Deserialize overload ends in ReadField, which knows two keys; SkipUnknownField steps over any
 * other field. Both file methods log exceptions instead of throwing them, and a failed load
 * returns null.
 */
using Microsoft.IO;
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
namespace vim
{
    public class SheetText
    {
        public static void StoreToFile(string path, byte[] textUtf8Bytes)
        {
            try
            {
                SheetText dto;
                // Inputs under 1024 bytes are stored raw without trying compression.
                if (textUtf8Bytes.Length < 1024)
                {
                    dto = new SheetText { SheetTextStorage = SheetTextStorageType.Uncompressed, Data = textUtf8Bytes };
                }
                else
                {
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        // leaveOpen keeps ms usable after this block. Disposing the deflate stream
                        // flushes its last compressed block, so ms.Length is only complete once
                        // this using ends.
                        using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Compress, leaveOpen: true))
                        {
                            ds.Write(textUtf8Bytes, 0, textUtf8Bytes.Length);
                        }

                        // If deflate did not shrink the data, the raw bytes are kept. For example,
                        // 2000 bytes that deflate to 2010 bytes are stored as they are.
                        if (ms.Length >= textUtf8Bytes.Length)
                        {
                            dto = new SheetText { SheetTextStorage = SheetTextStorageType.Uncompressed, Data = textUtf8Bytes };
                        }
                        else
                        {
                            dto = new SheetText { SheetTextStorage = SheetTextStorageType.Deflate, Data = ms.ToArray() };
                        }
                    }
                }

                // FileMode.Create truncates any existing file at this path.
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Create))
                {
                    Serialize( fs, dto);
                }
            }
            catch (System.Exception e)
            {
                // Exceptions are logged and not rethrown, so the caller gets no signal that the
                // store failed.
                amazon.lib.Log.Write(e.ToString());
            }
        }

        public static void LoadFromFile(string path, out byte[] textUtf8Bytes)
        {
            try
            {
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 8192, System.IO.FileOptions.SequentialScan))
                {
                    SheetText dto = Deserialize(fs);

                    // Any stored mode other than Uncompressed, including unknown values, is
                    // handled as deflated data.
                    if (dto.SheetTextStorage == SheetTextStorageType.Uncompressed)
                    {
                        // If the file had no field 2, Data is null and the caller gets null.
                        textUtf8Bytes = dto.Data;
                    }
                    else
                    {
                        using (var ms = new System.IO.MemoryStream(dto.Data))
                        {
                            using (var ds = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                            {
                                using (var def = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress, leaveOpen: true))
                                {
                                    def.CopyTo(ds);
                                }

                                textUtf8Bytes = ds.ToArray();
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                amazon.lib.Log.Write(e.ToString());
                // The out parameter must be assigned on every path, so a failed load yields null.
                textUtf8Bytes = null;
            }
        }

        public SheetTextStorageType SheetTextStorage { get; set; }

        public byte[] Data { get; set; }

        public static SheetText Deserialize(Stream stream)
        {
            var instance = new SheetText();
            Deserialize(stream, instance);
            return instance;
        }

        public static SheetText DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SheetText();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SheetText DeserializeLength(Stream stream, int length)
        {
            var instance = new SheetText();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SheetText Deserialize(byte[] buffer)
        {
            var instance = new SheetText();
            using (var ms = new MemoryStream(buffer))
            {
                Deserialize(ms, instance);
            }
            return instance;
        }

        public static SheetText Deserialize(byte[] buffer, SheetText instance)
        {
            using (var ms = new MemoryStream(buffer))
            {
                Deserialize(ms, instance);
            }
            return instance;
        }

        public static SheetText Deserialize(Stream stream, SheetText instance)
        {
            // A message that omits field 1 reads as Uncompressed, the enum's zero value.
            instance.SheetTextStorage = SheetTextStorageType.Uncompressed;
            while (true)
            {
                // Without a length prefix, the message runs to the end of the stream.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                if (!ReadField(stream, keyByte, instance))
                    SkipUnknownField(stream, keyByte);
            }
            return instance;
        }

        public static SheetText DeserializeLengthDelimited(Stream stream, SheetText instance)
        {
            instance.SheetTextStorage = SheetTextStorageType.Uncompressed;
            // The varint length prefix is turned into an absolute stream position. This needs a
            // stream that reports Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            ReadUntil(stream, limit, instance);
            return instance;
        }

        public static SheetText DeserializeLength(Stream stream, int length, SheetText instance)
        {
            instance.SheetTextStorage = SheetTextStorageType.Uncompressed;
            long limit = stream.Position + length;
            ReadUntil(stream, limit, instance);
            return instance;
        }

        private static void ReadUntil(Stream stream, long limit, SheetText instance)
        {
            while (true)
            {
                // Reading must stop exactly at the limit. Going past it means a field overran the
                // declared length.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                // If the stream ends before the limit, the message is truncated.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                if (!ReadField(stream, keyByte, instance))
                    SkipUnknownField(stream, keyByte);
            }
        }

        private static bool ReadField(Stream stream, int keyByte, SheetText instance)
        {
            switch (keyByte)
            {
                // Key 8 is field 1 with wire type 0, a varint: (1 << 3) | 0.
                case 8:
                    // Numbers that match no declared enum member are kept as they are.
                    instance.SheetTextStorage = (SheetTextStorageType)(int)ProtocolParser.ReadUInt64(stream);
                    return true;
                // Key 18 is field 2 with wire type 2, length-delimited: (2 << 3) | 2.
                case 18:
                    instance.Data = ProtocolParser.ReadBytes(stream);
                    return true;
                default:
                    return false;
            }
        }

        private static void SkipUnknownField(Stream stream, int keyByte)
        {
            // The key byte has already been read and is passed in. ReadKey reads any further
            // varint bytes the key needs.
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            // Field number 0 is not valid in protocol buffers, so it points to corrupt or
            // misaligned input.
            if (key.Field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }

        public static void Serialize(Stream stream, SheetText instance)
        {
            // The storage mode is always written, even when it is 0.
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.SheetTextStorage);
            byte[] data = instance.Data;
            // A null Data is left out of the output, so a round trip keeps it null.
            if (data != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteBytes(stream, data);
            }
        }

        public static byte[] SerializeToBytes(SheetText instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                // The bytes are copied out before the pooled stream is disposed.
                return ms.ToArray();
            }
        }

        public enum SheetTextStorageType
        {
            /// <summary>
            /// These numbers are stored in files, so changing them would misread existing data.
            /// </summary>
            Uncompressed = 0,
            Deflate = 1,
        }
    }
}
