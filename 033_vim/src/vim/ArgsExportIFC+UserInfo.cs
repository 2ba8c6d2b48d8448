/*
 * Reads and writes the nested UserInfo message in protocol buffer wire format using the
 * SilentOrbit ProtocolParser helpers. Each of the four string fields has a one-byte key made of
 * the field number shifted left three bits, ORed with wire type 2 for length-delimited data, which
 * gives 10, 18, 26 and 34. The convenience overloads create an instance or wrap a buffer, then
 * hand off to one of three parsing loops. The loops differ only in where they stop: at the end of
 * the stream, at a varint length prefix, or at a length the caller gives.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class ArgsExportIFC 
	{
		/// <summary>
		/// Holds four optional strings. A null property is left out on write, and it stays null
		/// after reading a message that lacks that field.
		/// </summary>
		public class UserInfo 
		{
			public string firstname { get; set; }
			public string lastname { get; set; }
			public string company { get; set; }
			public string department { get; set; }
			/// <summary>
			/// Parses a fresh instance from the current position until the stream ends, so the
			/// stream must hold nothing after this message.
			/// </summary>
			public static UserInfo Deserialize(Stream stream)
			{
				var instance = new UserInfo();
				Deserialize(stream, instance);
				return instance;
			}
			
			public static UserInfo DeserializeLengthDelimited(Stream stream)
			{
				UserInfo instance = new UserInfo();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			public static UserInfo DeserializeLength(Stream stream, int length)
			{
				UserInfo instance = new UserInfo();
				DeserializeLength(stream, length, instance);
				return instance;
			}
			
			
			public static UserInfo Deserialize(byte[] buffer)
			{
				var instance = new UserInfo();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			/// <summary>
			/// Fills the given instance instead of a new one, so any field missing from the buffer
			/// keeps the value the instance already had.
			/// </summary>
			public static UserInfo Deserialize(byte[] buffer, UserInfo instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			
			/// <summary>
			/// A clean end is only detected between fields, when ReadByte returns -1 where a key
			/// would start.
			/// </summary>
			public static UserInfo Deserialize(Stream stream, UserInfo instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
					{
						break;
					}
					
					// Known keys fit in one byte and are matched directly. A field that appears
					// twice overwrites the earlier value, so the last one wins.
					switch (keyByte)
					{
						case 10:
							instance.firstname = ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.lastname = ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.company = ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.department = ProtocolParser.ReadString(stream);
							continue;
						// Any other byte starts a key that is unknown or longer than one byte.
						// ReadKey finishes decoding it from that first byte, and SkipKey steps
						// over its value by wire type, so extra fields do not stop parsing.
						default:
                            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch(key.Field)
                            {
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                                // Field number 0 is not valid in the format, so a zero here means
                                // the reader has lost its place in the data.
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        continue;
					}
				}

				

				return instance;
			}
			/// <summary>
			/// Reads a varint byte count first and stops at that offset, which lets this message
			/// sit inside a larger one. It depends on stream.Position, so the stream must support
			/// seeking.
			/// </summary>
			public static UserInfo DeserializeLengthDelimited(Stream stream, UserInfo instance)
			{
				long limit = ProtocolParser.ReadUInt32(stream);
				// Example: a prefix of 12 read from offset 0 leaves Position at 1, so the limit is
				// 13.
				limit += stream.Position;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					// Inside a bounded message the stream must not end early, unlike the unbounded
					// loop where -1 simply ends parsing.
					if (keyByte == -1)
						throw new EndOfStreamException();
					
					switch (keyByte)
					{
						case 10:
							instance.firstname = ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.lastname = ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.company = ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.department = ProtocolParser.ReadString(stream);
							continue;
						default:
                            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch(key.Field)
                            {
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        continue;
					}
				}

				// The loop only checks the limit between fields, so a value that runs past the end
				// leaves Position beyond the limit and is reported here.
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}
			
			
			/// <summary>
			/// Uses the same bounded loop, but the caller supplies the byte count instead of it
			/// being read from the stream. For example, Position 5 and length 12 give a limit of
			/// 17.
			/// </summary>
			public static UserInfo DeserializeLength(Stream stream, int length, UserInfo instance)
			{
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					
					switch (keyByte)
					{
						case 10:
							instance.firstname = ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.lastname = ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.company = ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.department = ProtocolParser.ReadString(stream);
							continue;
						default:
                            var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch(key.Field)
                            {
                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        continue;
					}
				}

				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}
			
			
			
			/// <summary>
			/// Writes the fields in number order without a length prefix of its own. A caller
			/// embedding this message must add the length, as ArgsExportIFC.Serialize does.
			/// </summary>
			public static void Serialize(Stream stream, UserInfo instance)
			{
				if (instance.firstname != null)
				{
					stream.WriteByte(10);
					ProtocolParser.WriteString(stream, instance.firstname);
				}

				if (instance.lastname != null)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteString(stream, instance.lastname);
				}

				if (instance.company != null)
				{
					stream.WriteByte(26);
					ProtocolParser.WriteString(stream, instance.company);
				}

				if (instance.department != null)
				{
					stream.WriteByte(34);
					ProtocolParser.WriteString(stream, instance.department);
				}
			}

            /// <summary>
            /// ToArray copies the written bytes out before the pooled stream is disposed at the end
            /// of the using block.
            /// </summary>
            public static byte[] SerializeToBytes(UserInfo instance)
            {
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
		}
	}
}
