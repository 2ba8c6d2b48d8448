/*
 * Reads and writes marker markup shapes, their text styling and a key-to-bytes property bag in the
 * protocol buffer wire format, using the SilentOrbit ProtocolParser helpers for varints, strings,
 * floats and skipping unknown fields. Each type offers three readers that share one field switch:
 * one runs to end of stream, one reads its own varint length prefix, and one takes the length from
 * the caller. The last two stop at a computed stream position. Writers encode each nested message
 * into a pooled memory stream first, so its length can be written before its bytes. Markup keeps
 * its shape type in two wire fields that the type property reconciles, and InternalProperties
 * offers string, Guid and raw-byte accessors over one list of entries.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using System.Collections.Generic;

namespace vim
{
	public partial class SMarker
	{
		/// <summary>
		/// A single markup shape. It holds nested rect, fill, stroke, text and arrow messages plus
		/// a list of points, each mapped to a numbered protobuf field.
		/// </summary>
		public class Markup
		{
			/// <summary>
			/// Filled from repeated field 7. The deserializers create the list when it is null and
			/// then append to it, so reading into an existing instance adds to any points already
			/// there.
			/// </summary>
			public List<Vector2> points;
			/// <summary>
			/// Shape type as carried in field 1. Every deserializer resets it to None before
			/// reading, so an absent field 1 reads back as None.
			/// </summary>
			public SMarker.MarkupType type416 { get; set; }
			/// <summary>
			/// Shape type as carried in field 9, stored as an int. The deserializers do not reset
			/// it, so a value from an earlier read into the same instance survives when field 9 is
			/// absent.
			/// </summary>
			public int type417 { get; set; }
            /// <summary>
            /// Reconciles the two fields. The getter uses type417 only when it lies in 1 to 8 and
            /// otherwise falls back to type416, so 0 in type417 acts as unset.
            /// </summary>
            public SMarker.MarkupType type
            {
                get { return (type417 > 0 && type417 <= 8) ? (SMarker.MarkupType)type417 : type416; }
                set
                {
					// Field 9 always receives the value, while field 1 receives it only when it is
					// below 8. Setting 8 stores 8 and None, and the getter then returns 8 through
					// type417.
					type417 = (int)value;
					type416 = ((int)value < 8) ? value : SMarker.MarkupType.None;
				}
            }

            public SMarker.MarkupRect rect { get; set; }
			public SMarker.MarkupFill fill { get; set; }
			public SMarker.MarkupStroke stroke { get; set; }
			public SMarker.MarkupText text_data { get; set; }
			public SMarker.MarkupArrow arrow { get; set; }
			/// <summary>
			/// Always written as field 8, even when false.
			/// </summary>
			public Boolean calloutBorder { get; set; }

			/// <summary>
			/// Reads a new Markup from the current position to the end of the stream, so the stream
			/// must hold nothing after this message.
			/// </summary>
			public static Markup Deserialize(Stream stream)
			{
				var instance = new Markup();
				vim.SMarker.Markup.Deserialize(stream, instance);
				return instance;
			}
			
			/// <summary>
			/// Reads a new Markup whose encoded size is given by a varint prefix at the current
			/// position.
			/// </summary>
			public static Markup DeserializeLengthDelimited(Stream stream)
			{
				var instance = new Markup();
				vim.SMarker.Markup.DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			/// <summary>
			/// Reads a new Markup occupying exactly length bytes from the current position, for
			/// callers that already know the size.
			/// </summary>
			public static Markup DeserializeLength(Stream stream, int length)
			{
				var instance = new Markup();
				SMarker.Markup.DeserializeLength(stream, length, instance);
				return instance;
			}	

			/// <summary>
			/// Wraps the buffer in a MemoryStream, so the whole array is treated as one message.
			/// </summary>
			public static Markup Deserialize(byte[] buffer)
			{
				var instance = new Markup();
				using (var ms = new MemoryStream(buffer))
				    vim.SMarker.Markup.Deserialize(ms, instance);
				return instance;
			}
			
			/// <summary>
			/// Merges the buffer into an existing instance and returns that same instance.
			/// </summary>
			public static Markup Deserialize(byte[] buffer, Markup instance)
			{
				using(var ms = new MemoryStream(buffer))
				{
				    return vim.SMarker.Markup.Deserialize(ms, instance);
				}
			}
			
			/// <summary>
			/// Core end-of-stream reader. It merges into instance rather than clearing it, so
			/// fields absent from the stream keep their prior values; type416 is the exception
			/// because it is reset first.
			/// </summary>
			public static Markup Deserialize(Stream stream, Markup instance)
			{
                instance.type416 = SMarker.MarkupType.None;
                if (instance.points == null){
					instance.points = new List<Vector2>();
				}
				// Loops until ReadByte reports end of stream at a key boundary.
				while(true)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						break;
					// Each case matches a whole key byte, which is the field number times 8 plus
					// the wire type. So 8 is field 1 as a varint, 18 is field 2 length-delimited
					// (2*8+2), and 72 is field 9 as a varint.
					switch (keyByte)
					{
						case 8:
							// ReadUInt64 returns the raw varint, and the cast accepts any number,
							// including ones the enum does not name.
							instance.type416 = (SMarker.MarkupType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							// A nested message that is already present is merged into rather than
							// replaced, so repeated occurrences of the same field combine.
							if (instance.rect == null)
								instance.rect = SMarker.MarkupRect.DeserializeLengthDelimited(stream);
							else
								SMarker.MarkupRect.DeserializeLengthDelimited(stream, instance.rect);
							continue;
						case 26:
							if (instance.fill == null)
								instance.fill = SMarker.MarkupFill.DeserializeLengthDelimited(stream);
							else
								SMarker.MarkupFill.DeserializeLengthDelimited(stream, instance.fill);
							continue;
						case 34:
							if (instance.stroke == null)
								instance.stroke = SMarker.MarkupStroke.DeserializeLengthDelimited(stream);
							else
								SMarker.MarkupStroke.DeserializeLengthDelimited(stream, instance.stroke);
							continue;
						case 42:
							if (instance.text_data == null)
								instance.text_data = SMarker.MarkupText.DeserializeLengthDelimited(stream);
							else
								SMarker.MarkupText.DeserializeLengthDelimited(stream, instance.text_data);
							continue;
						case 50:
							if (instance.arrow == null)
								instance.arrow = SMarker.MarkupArrow.DeserializeLengthDelimited(stream);
							else
								SMarker.MarkupArrow.DeserializeLengthDelimited(stream, instance.arrow);
							continue;
						case 58:
							// Each occurrence of field 7 adds one point, keeping wire order.
							instance.points.Add(Vector2.DeserializeLengthDelimited(stream));
							continue;
						case 64:
							instance.calloutBorder = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
                        case 72:
                            instance.type417 = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
							// Key bytes not listed above, including multi-byte keys for field
							// numbers above 15, are decoded in full and their values skipped. This
							// lets reading continue past fields this type does not know.
							var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							// Field 0 is not a legal protobuf field number, so it signals corrupt
							// or misaligned input.
							if(key.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}
			
			/// <summary>
			/// Reads a varint length, then parses fields until the stream position reaches the
			/// start plus that length. The stream must support Position.
			/// </summary>
			public static Markup DeserializeLengthDelimited(Stream stream, Markup instance)
            {
                instance.type416 = SMarker.MarkupType.None;
                if (instance.points == null)
					instance.points = new List<Vector2>();
				// The prefix is read first, so limit is measured from the first field byte. For
				// example, a one-byte prefix of 5 read at position 10 leaves Position at 11 and
				// limit at 16.
				uint length = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				long limit = stream.Position + length;
				while(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					// Here, end of stream before the declared length is reached is an error,
					// unlike in the unbounded reader.
					if(keyByte == -1) throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
                            instance.type416 = (SMarker.MarkupType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
						case 18:
							if (instance.rect == null)
								instance.rect = SMarker.MarkupRect.DeserializeLengthDelimited(stream);
							else
								SMarker.MarkupRect.DeserializeLengthDelimited(stream, instance.rect);
							continue;
						case 26:
							if (instance.fill == null)
								instance.fill = SMarker.MarkupFill.DeserializeLengthDelimited(stream);
							else
								SMarker.MarkupFill.DeserializeLengthDelimited(stream, instance.fill);
							continue;
						case 34:
							if (instance.stroke == null)
								instance.stroke = SMarker.MarkupStroke.DeserializeLengthDelimited(stream);
							else
								SMarker.MarkupStroke.DeserializeLengthDelimited(stream, instance.stroke);
							continue;
						case 42:
							if (instance.text_data == null)
								instance.text_data = SMarker.MarkupText.DeserializeLengthDelimited(stream);
							else
								SMarker.MarkupText.DeserializeLengthDelimited(stream, instance.text_data);
							continue;
						case 50:
							if (instance.arrow == null)
								instance.arrow = SMarker.MarkupArrow.DeserializeLengthDelimited(stream);
							else
								SMarker.MarkupArrow.DeserializeLengthDelimited(stream, instance.arrow);
							continue;
						case 58:
							instance.points.Add(Vector2.DeserializeLengthDelimited(stream));
							continue;
						case 64:
							instance.calloutBorder = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
                        case 72:
                            instance.type417 = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
							var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				// A field whose value runs past limit leaves Position beyond it. This check
				// catches a length prefix that does not line up with field boundaries.
				if(stream.Position != limit)
					throw new global::System.InvalidOperationException("Read past max limit");
				return instance;
			}
			
			/// <summary>
			/// Parses like the length-delimited reader, but the byte count comes from the caller
			/// and no prefix is read.
			/// </summary>
			public static Markup DeserializeLength(Stream stream, int length, Markup instance)
			{
                instance.type416 = SMarker.MarkupType.None;
                if (instance.points == null)
					instance.points = new List<Vector2>();
				// With length 0 the loop never runs, and only the reset of type416 and the
				// creation of points apply.
				long limit = stream.Position + length;
				while(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1) throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
                            instance.type416 = (SMarker.MarkupType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
						case 18:
							if (instance.rect == null)
								instance.rect = SMarker.MarkupRect.DeserializeLengthDelimited(stream);
							else
								SMarker.MarkupRect.DeserializeLengthDelimited(stream, instance.rect);
							continue;
						case 26:
							if (instance.fill == null)
								instance.fill = SMarker.MarkupFill.DeserializeLengthDelimited(stream);
							else
								SMarker.MarkupFill.DeserializeLengthDelimited(stream, instance.fill);
							continue;
						case 34:
							if (instance.stroke == null)
								instance.stroke = SMarker.MarkupStroke.DeserializeLengthDelimited(stream);
							else
								SMarker.MarkupStroke.DeserializeLengthDelimited(stream, instance.stroke);
							continue;
						case 42:
							if (instance.text_data == null)
								instance.text_data = SMarker.MarkupText.DeserializeLengthDelimited(stream);
							else
								SMarker.MarkupText.DeserializeLengthDelimited(stream, instance.text_data);
							continue;
						case 50:
							if (instance.arrow == null)
								instance.arrow = SMarker.MarkupArrow.DeserializeLengthDelimited(stream);
							else
								SMarker.MarkupArrow.DeserializeLengthDelimited(stream, instance.arrow);
							continue;
						case 58:
							instance.points.Add(Vector2.DeserializeLengthDelimited(stream));
							continue;
						case 64:
							instance.calloutBorder = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
                        case 72:
                            instance.type417 = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
							var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				if(stream.Position != limit)
					throw new global::System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// Writes fields in number order. type416, calloutBorder and type417 are always
			/// written, nested messages only when non-null, and points once per element.
			/// </summary>
			public static void Serialize(Stream stream, Markup instance)
			{
				// Writes type416 as field 1, not the type property. Setting shapes through type
				// keeps field 1 and field 9 consistent.
				stream.WriteByte(8);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type416);
				if(instance.rect != null)
				{
					stream.WriteByte(18);
					// The nested message is encoded into a pooled stream first because its length
					// prefix must come before its bytes.
					using(var msRect = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						vim.SMarker.MarkupRect.Serialize(msRect, instance.rect);
						// The length is written as a uint, matching the ReadUInt32 the nested
						// reader uses for its prefix.
						uint lengthRect = (uint)msRect.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthRect);
						msRect.WriteTo(stream);
					}
				}
				if(instance.fill != null)
				{
					stream.WriteByte(26);
					using(var msFill = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						vim.SMarker.MarkupFill.Serialize(msFill, instance.fill);
						uint lengthFill = (uint)msFill.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthFill);
						msFill.WriteTo(stream);
					}
				}
				if(instance.stroke != null)
				{
					stream.WriteByte(34);
					using(var msStroke = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						vim.SMarker.MarkupStroke.Serialize(msStroke, instance.stroke);
						uint lengthStroke = (uint)msStroke.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthStroke);
						msStroke.WriteTo(stream);
					}
				}
				if(instance.text_data != null)
				{
					stream.WriteByte(42);
					using(var msText = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						vim.SMarker.MarkupText.Serialize(msText, instance.text_data);
						uint lengthText = (uint)msText.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthText);
						msText.WriteTo(stream);
					}
				}
				if(instance.arrow != null)
				{
					stream.WriteByte(50);
					using(var msArrow = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						vim.SMarker.MarkupArrow.Serialize(msArrow, instance.arrow);
						uint lengthArrow = (uint)msArrow.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthArrow);
						msArrow.WriteTo(stream);
					}
				}
				if(instance.points != null)
                {
					foreach(var instancePoints in instance.points)
					{
						// Each point gets its own key and length prefix. This produces a
						// non-packed repeated field that case 58 of the readers consumes one
						// element at a time.
						stream.WriteByte(58);
						using(var ms_instance_points = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
						{
							vim.Vector2.Serialize(ms_instance_points, instancePoints);
							uint length_instance_points = (uint)ms_instance_points.Length;
							global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length_instance_points);
							ms_instance_points.WriteTo(stream);
						}
					}
				}
				stream.WriteByte(64);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.calloutBorder);
				stream.WriteByte(72);
				// The int is widened to ulong for the varint. A value such as 8 writes a single
				// byte.
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type417);
			}
			
			/// <summary>
			/// Returns a fresh array from the pooled stream, so the result stays usable after the
			/// stream is disposed.
			/// </summary>
			public static byte[] SerializeToBytes(Markup instance)
			{
				using(var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					vim.SMarker.Markup.Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
		public partial class MarkupText
		{
			/// <summary>
			/// Merges a length-prefixed MarkupText into instance. Alignment is reset to Left first
			/// so an absent field 4 decodes as Left, while text, color and size keep their prior
			/// values when absent.
			/// </summary>
			public static MarkupText DeserializeLengthDelimited(Stream stream, MarkupText instance)
			{
				instance.alignment = vim.SMarker.MarkupAlignment.Left;
				// C# evaluates the left operand first, so the varint is consumed before Position
				// is read, and the limit counts from the first field byte.
				long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
				while(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						throw new global::System.IO.EndOfStreamException();
					switch (keyByte)
					{
						// 10 is field 1 with wire type 2, a length-prefixed UTF-8 string.
						case 10:
							instance.text = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 16:
							instance.color = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						// 29 is field 3 with wire type 5, a fixed four-byte float.
						case 29:
							instance.size = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
							continue;
						case 32:
							instance.alignment = (vim.SMarker.MarkupAlignment)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				if(stream.Position != limit)
					throw new global::System.InvalidOperationException("Read past max limit");
				return instance;
			}
			
			
			/// <summary>
			/// Parses like the prefixed reader, with the byte count supplied by the caller instead
			/// of a prefix.
			/// </summary>
			public static MarkupText DeserializeLength(Stream stream, int length, MarkupText instance)
			{
				instance.alignment = vim.SMarker.MarkupAlignment.Left;
				long limit = stream.Position + length;
				while(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						throw new global::System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.text = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 16:
							instance.color = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 29:
							instance.size = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
							continue;
						case 32:
							instance.alignment = (vim.SMarker.MarkupAlignment)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				if(stream.Position != limit)
					throw new global::System.InvalidOperationException("Read past max limit");
				return instance;
			}
			/// <summary>
			/// Only text is optional. Color, size and alignment are always written, so a reader
			/// always finds fields 2 to 4.
			/// </summary>
			static public void Serialize(Stream stream, MarkupText instance)
			{
				if(instance.text != null)
				{	stream.WriteByte(10);
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.text);
				}
				stream.WriteByte(16);
                // The int color is widened to ulong. A color of -1 becomes a ten-byte varint, and
                // the reader's int cast of the read value gives back -1.
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
				stream.WriteByte(29);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.size);
				stream.WriteByte(32);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.alignment);
			}
			
			/// <summary>
			/// Returns a fresh array from the pooled stream, so the result stays usable after the
			/// stream is disposed.
			/// </summary>
			public static byte[] SerializeToBytes(MarkupText instance)
			{
				using(var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					vim.SMarker.MarkupText.Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
        public partial class InternalProperties
        {
            public partial class KeyValue
            {
                /// <summary>
                /// Lookup name. set rejects null or empty keys, and every lookup matches the first
                /// entry with an equal key.
                /// </summary>
                public string key { get; set; }
                /// <summary>
                /// Held by reference: set keeps the caller's array, and tryGet hands the same array
                /// back.
                /// </summary>
                public byte[] value { get; set; }

                /// <summary>
                /// Delegates to the overload that takes an instance, which reads to end of stream.
                /// </summary>
                public static KeyValue Deserialize(Stream stream)
                {
                    var instance = new KeyValue();
                    vim.SMarker.InternalProperties.KeyValue.Deserialize(stream, instance);
                    return instance;
                }
			
                public static KeyValue DeserializeLengthDelimited(Stream stream)
                {
                    var instance = new KeyValue();
                    vim.SMarker.InternalProperties.KeyValue.DeserializeLengthDelimited(stream, instance);
                    return instance;
                }
			
                public static KeyValue DeserializeLength(Stream stream, int length)
                {
                    var instance = new KeyValue();
                    vim.SMarker.InternalProperties.KeyValue.DeserializeLength(stream, length, instance);
                    return instance;
                }	

                public static KeyValue Deserialize(byte[] buffer)
                {
                    var instance = new KeyValue();
                    using (var ms = new MemoryStream(buffer))
                        vim.SMarker.InternalProperties.KeyValue.Deserialize(ms, instance);
                    return instance;
                }
			
                public static KeyValue Deserialize(byte[] buffer, KeyValue instance)
                {
                    using(var ms = new MemoryStream(buffer))
                    {
                        return vim.SMarker.InternalProperties.KeyValue.Deserialize(ms, instance);
                    }
                }
			}
            /// <summary>
            /// Holds the entries. set replaces it with null when the last entry is removed, and
            /// isEmpty tests for that null.
            /// </summary>
            public List<KeyValue> list { get; set; }

            /// <summary>
            /// Key names to pass to set and tryGet.
            /// </summary>
            [NonSerialized]
            public const string Description = "desc";
            [NonSerialized]
            public const string BcfGuid = "BcfGuid";
            [NonSerialized]
            public const string BcfViewpointGuid = "BcfViewGuid";
            [NonSerialized]
            public const string Is360 = "Is360";

            /// <summary>
            /// A null string becomes a null array and so removes the key. Any other string is
            /// stored as its UTF-8 bytes, so "ab" becomes two bytes.
            /// </summary>
            public bool set(string key, string value)
            {
				byte[] bytes = null;
                if (value != null) bytes = System.Text.Encoding.UTF8.GetBytes(value);
                return set(key, bytes);
            }

            /// <summary>
            /// Stores the 16-byte form of the Guid, which the Guid overload of tryGet turns back
            /// into the same Guid.
            /// </summary>
            public bool set(string key, Guid value)
            {
				byte[] bytes = value.ToByteArray(); ;
                return set(key, bytes);
            }

            /// <summary>
            /// Returns whether the bag changed. A non-null value adds or replaces an entry and a
            /// null value removes the key. An empty key, an identical value or a missing key on
            /// removal leaves everything as is and returns false.
            /// </summary>
            public bool set(string key, byte[] value)
            {
                if (String.IsNullOrEmpty(key)) return false;

                if (value != null)
                {
                    if (list == null) list = new List<KeyValue>();
                    // Only the first entry with the key is considered; entries added through set
                    // never share a key.
                    var entry = list.Find(item => item.key == key);
                    if (entry != null)
                    {
                        // Byte-wise equality avoids reporting a change when the same contents are
                        // set again.
                        if (IsEquals(value, entry.value)) return false;
						entry.value = value;
                    }
                    else list.Add(new KeyValue { key = key, value = value });
                    return true;
                }

                // Reaching here means value is null, which is a removal request.
                if (list != null)
                {
                    var index = list.FindIndex(item => item.key == key);
                    if (index >= 0)
                    {
                        list.RemoveAt(index);
                        // Dropping the empty list lets isEmpty report true after the last removal.
                        if (list.Count == 0) list = null;
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Decodes the stored bytes as UTF-8. On a missing key or a decoding exception it
            /// returns false, with value left null.
            /// </summary>
            public bool tryGet(string key, out string value)
            {
                value = null;
				if (this.tryGet(key, out byte[] bytes))
				{
					try { value = System.Text.Encoding.UTF8.GetString(bytes); return true; }
					catch { }
				}
				return false;				
			}

			/// <summary>
			/// Succeeds only when the stored array has exactly 16 bytes, because the Guid
			/// constructor throws otherwise. For example, a 5-byte string value yields false and
			/// Guid.Empty.
			/// </summary>
			public bool tryGet(string key, out Guid value)
			{
				value = Guid.Empty;
				if (this.tryGet(key, out byte[] bytes))
				{
					try { value = new Guid(bytes); return true; }
					catch { }
				}
				return false;
			}

            /// <summary>
            /// Base lookup used by the typed overloads. A null list or an empty key returns false
            /// without searching.
            /// </summary>
            public bool tryGet(string key, out byte[] value)
            {
                value = null;
                if (list == null || String.IsNullOrEmpty(key)) return false;
                var entry = list.Find(item => item.key == key);
                if (entry == null) return false;
                value = entry.value;
                return true;
            }

            /// <summary>
            /// True only while list is null. A list that exists but holds no entries counts as not
            /// empty.
            /// </summary>
            public bool isEmpty()
            {
				return (list == null);
			}

            /// <summary>
            /// Compares lengths first, then each byte in order, returning on the first mismatch.
            /// </summary>
            public static bool IsEquals(byte[] a0, byte[] a1)
            {
                if (a0.Length != a1.Length) return false;
                for (int i = 0; i < a0.Length; i++)
                {
                    if (a0[i] != a1[i]) return false;
                }
                return true;
            }

            /// <summary>
            /// Compares two bags by content. Null bags, null lists and empty lists all count as
            /// empty and equal to each other. Otherwise the entry counts must match, and each key
            /// of p0 must be found in p1 with equal bytes, in any order.
            /// </summary>
            public static bool isEquals(vim.SMarker.InternalProperties p0, vim.SMarker.InternalProperties p1)
            {
                if ((p0 == null || p0.list == null) || p0.list.Count == 0)
                {
					if ((p1 == null || p1.list == null) || p1.list.Count == 0) return true;
					return false;
				}
				if ((p1 == null || p1.list == null) || p1.list.Count == 0) return false;
                if (p0.list.Count != p1.list.Count) return false;
                foreach (KeyValue entry0 in p0.list)
                {
                    var entry1 = p1.list.Find(item => item.key == entry0.key);
					if (entry1 == null) return false;
					if (!IsEquals(entry0.value, entry1.value)) return false;
				}
				return true;
			}

			/// <summary>
			/// Builds new KeyValue objects, but each copy shares its byte array with the source
			/// entry. A null source list leaves this list null.
			/// </summary>
			public InternalProperties(InternalProperties other)
            {
                if (other.list != null)
                {
                    list = new List<KeyValue>(other.list.Count);
                    foreach (KeyValue entry in other.list) list.Add(new KeyValue { key = entry.key, value = entry.value });
                }
			}

			/// <summary>
			/// Leaves list null, so a new bag starts out empty.
			/// </summary>
			public InternalProperties()
			{
			}

			public static InternalProperties Deserialize(Stream stream)
			{
				var instance = new InternalProperties();
				vim.SMarker.InternalProperties.Deserialize(stream, instance);
				return instance;
			}
			
			public static InternalProperties DeserializeLengthDelimited(Stream stream)
			{
				var instance = new InternalProperties();
				vim.SMarker.InternalProperties.DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			public static InternalProperties DeserializeLength(Stream stream, int length)
			{
				var instance = new InternalProperties();
				SMarker.InternalProperties.DeserializeLength(stream, length, instance);
				return instance;
			}	

			public static InternalProperties Deserialize(byte[] buffer)
			{
				var instance = new InternalProperties();
				using (var ms = new MemoryStream(buffer))
				    vim.SMarker.InternalProperties.Deserialize(ms, instance);
				return instance;
			}
			
			public static InternalProperties Deserialize(byte[] buffer, InternalProperties instance)
			{
				using(var ms = new MemoryStream(buffer))
				{
				    return vim.SMarker.InternalProperties.Deserialize(ms, instance);
				}
			}
			
			/// <summary>
			/// Creates the list when it is null and appends each field-1 entry. Entries are not
			/// merged against keys already present.
			/// </summary>
			public static InternalProperties Deserialize(Stream stream, InternalProperties instance)
			{
				if (instance.list == null)
					instance.list = new List<KeyValue>();
				while(true)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						break;
					switch (keyByte)
					{
						// 10 is field 1 with wire type 2: one length-prefixed KeyValue message.
						case 10:
							instance.list.Add(SMarker.InternalProperties.KeyValue.DeserializeLengthDelimited(stream));
							continue;
						default:
							var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}
			
			/// <summary>
			/// Bounded by a varint prefix. Reaching end of stream before limit, or reading past
			/// limit, throws.
			/// </summary>
			public static InternalProperties DeserializeLengthDelimited(Stream stream, InternalProperties instance)
			{
				if (instance.list == null)
					instance.list = new List<KeyValue>();
				uint length = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				long limit = stream.Position + length;
				while(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1) throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.list.Add(SMarker.InternalProperties.KeyValue.DeserializeLengthDelimited(stream));
							continue;
						default:
							var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				if(stream.Position != limit)
					throw new global::System.InvalidOperationException("Read past max limit");
				return instance;
			}
			
			/// <summary>
			/// Parses like the prefixed reader, with the byte count passed in.
			/// </summary>
			public static InternalProperties DeserializeLength(Stream stream, int length, InternalProperties instance)
			{
				if (instance.list == null)
					instance.list = new List<KeyValue>();
				long limit = stream.Position + length;
				while(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1) throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.list.Add(SMarker.InternalProperties.KeyValue.DeserializeLengthDelimited(stream));
							continue;
						default:
							var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				if(stream.Position != limit)
					throw new global::System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// Writes each entry as field 1 with its own length prefix. A null list writes nothing,
			/// so an empty bag encodes as zero bytes.
			/// </summary>
			public static void Serialize(Stream stream, InternalProperties instance)
			{
				if(instance.list != null)
                {
					foreach(var instancelist in instance.list)
					{
						stream.WriteByte(10);
						using(var ms_instancelist = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
						{
							vim.SMarker.InternalProperties.KeyValue.Serialize(ms_instancelist, instancelist);
							uint length_instancelist = (uint)ms_instancelist.Length;
							global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length_instancelist);
							ms_instancelist.WriteTo(stream);
						}
					}
				}
			}
			
			/// <summary>
			/// Returns a fresh array from the pooled stream, so the result stays usable after the
			/// stream is disposed.
			/// </summary>
			public static byte[] SerializeToBytes(InternalProperties instance)
			{
				using(var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					vim.SMarker.InternalProperties.Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
	}
}
