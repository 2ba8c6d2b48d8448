/*
 * Reads and writes one automation rule in the protocol buffers wire format: a title string, a
 * repeated list of condition messages and one action message. The Deserialize overloads differ
 * only in where reading stops: at end of stream, after a varint length prefix, or after a given
 * byte count. Each fills a caller-supplied instance passed by ref, because the type is a struct
 * and would otherwise be filled as a copy. Serialize emits the same key bytes the readers switch
 * on, so both sides must change together.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	public struct SAdvancedAutomationRule
	{
		/// <summary>
		/// Hides the backing field in the debugger so only the Title property is shown.
		/// </summary>
		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		private string title;

		/// <summary>
		/// Null until a Deserialize overload creates it. Decoding into an instance that already
		/// holds conditions appends to them rather than replacing them.
		/// </summary>
		public List<SAdvancedAutomationCondition> Conditions;

		/// <summary>
		/// A struct field, so it is passed by ref to the action's decoder to be filled in place. A
		/// second action entry in the stream is decoded into the same value instead of replacing
		/// it.
		/// </summary>
		public SAdvancedAutomationAction Action;

		public string Title { readonly get => title; set => title = value; }

		public static SAdvancedAutomationRule Deserialize(Stream stream)
		{
			var instance = new SAdvancedAutomationRule();
			Deserialize(stream, ref instance);
			return instance;
		}
		
		public static SAdvancedAutomationRule DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SAdvancedAutomationRule();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
		
		public static SAdvancedAutomationRule DeserializeLength(Stream stream, int length)
		{
			var instance = new SAdvancedAutomationRule();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		
		public static SAdvancedAutomationRule Deserialize(byte[] buffer)
		{
			var instance = new SAdvancedAutomationRule();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		
		/// <summary>
		/// The ref parameter carries the decoded fields back to the caller's variable; the returned
		/// value is a separate copy of the same struct.
		/// </summary>
		public static SAdvancedAutomationRule Deserialize(byte[] buffer, ref SAdvancedAutomationRule instance)
		{
			using (var ms = new MemoryStream(buffer))
				return Deserialize(ms, ref instance);
		}
		
		public static SAdvancedAutomationRule Deserialize(Stream stream, ref SAdvancedAutomationRule instance)
		{
			if(instance.Conditions == null)
				instance.Conditions = new List<SAdvancedAutomationCondition>();

			// Reading stops only when ReadByte reports end of stream, so the stream must hold this
			// one rule and nothing after it.
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch(keyByte)
				{
					// Each case value is a whole protobuf key byte, field number times eight plus
					// wire type. 10 is field 1, 18 is field 2 and 26 is field 3, all with wire
					// type 2 (length-prefixed).
					case 10:
						instance.Title = ProtocolParser.ReadString(stream);
						continue;
					
					case 18:
						instance.Conditions.Add(SAdvancedAutomationCondition.DeserializeLengthDelimited(stream));
						continue;
					
					case 26:
						SAdvancedAutomationAction.DeserializeLengthDelimited(stream, ref instance.Action);
						continue;
					
					default:
						// Any other byte begins the key of a field this type does not know, read
						// with the rest of its varint. Field 0 is never valid in the format; other
						// unknown fields are skipped and dropped, so Serialize does not write them
						// back.
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
		
			return instance;
		}
		
		public static SAdvancedAutomationRule DeserializeLengthDelimited(Stream stream, ref SAdvancedAutomationRule instance)
		{
			if(instance.Conditions == null)
				instance.Conditions = new List<SAdvancedAutomationCondition>();
			// The prefix counts only the bytes after itself. A prefix of 5 read from offset 0
			// leaves Position at 1, giving a limit of 6.
			long limit = ProtocolParser.ReadUInt32(stream) + stream.Position; 
			while(stream.Position < limit) 
			{
				int keyByte = stream.ReadByte();
				// Inside a length-prefixed message, end of stream means the data was cut short,
				// not that the message is finished.
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						instance.Title = ProtocolParser.ReadString(stream);
						continue;
					
					case 18:
						instance.Conditions.Add(SAdvancedAutomationCondition.DeserializeLengthDelimited(stream));
						continue;
					
					case 26:
						SAdvancedAutomationAction.DeserializeLengthDelimited(stream, ref instance.Action);
						continue;
					
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			// A field whose payload runs past the limit leaves Position beyond it. The loop then
			// ends, but the message is rejected instead of quietly taking bytes that belong to the
			// next one.
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static SAdvancedAutomationRule DeserializeLength(Stream stream, int length, ref SAdvancedAutomationRule instance)
		{
			if(instance.Conditions == null)
				instance.Conditions = new List<SAdvancedAutomationCondition>();
			// Works like the length-delimited reader, except the caller supplies the byte count
			// instead of it being read from the stream.
			long limit = stream.Position + length; 
			while(stream.Position < limit) 
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						instance.Title = ProtocolParser.ReadString(stream);
						continue;
					
					case 18:
						instance.Conditions.Add(SAdvancedAutomationCondition.DeserializeLengthDelimited(stream));
						continue;
					
					case 26:
						SAdvancedAutomationAction.DeserializeLengthDelimited(stream, ref instance.Action);
						continue;
					
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		
		public static void Serialize(Stream stream, SAdvancedAutomationRule instance)
		{
			if(instance.Title != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.Title);
			}

			// Each condition becomes its own field-2 entry. The nested message is first serialized
			// into a pooled buffer because its length has to be written before its bytes.
			if(instance.Conditions != null)
			{
				foreach(var element in instance.Conditions)
				{
					stream.WriteByte(18);
					using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						SAdvancedAutomationCondition.Serialize(ms, element);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						ms.WriteTo(stream);
					}
				}
			}

			// The action is written unconditionally, even when it holds only default values, so
			// every serialized rule carries a field-3 entry.
			stream.WriteByte(26);
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				SAdvancedAutomationAction.Serialize(ms, instance.Action); 
				uint length = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, length);
				ms.WriteTo(stream);
			}
		}
		
		/// <summary>
		/// ToArray copies the bytes out before the pooled stream is disposed.
		/// </summary>
		public static byte[] SerializeToBytes(SAdvancedAutomationRule instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
	}
	
}
#pragma warning restore 1591, 0612, 3021, 8981
