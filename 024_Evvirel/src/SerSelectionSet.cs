/*
 * Captures a Navisworks selection set defined by a search as a display name plus a list of
 * SerSearchCondition values, rebuilds a Navisworks SelectionSet from that data, and reads and
 * writes it in protocol buffer wire format through the SilentOrbit ProtocolParser helpers.
 * Serialize writes field 1 (each condition, length-prefixed) and then field 2 (the name). Every
 * Deserialize overload runs one of three loops that differ only in how the message end is found:
 * end of stream, a leading length prefix, or a length given by the caller.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using Microsoft.IO;
using Autodesk.Navisworks.Api;

namespace Evvirel
{
	public class SerSelectionSet
	{
        /// <summary>
        /// Default constructor of SerSelectionSet
        /// </summary>
        public SerSelectionSet() { }

        /// <summary>
        /// Custom Constructor of SerSelectionSet
        /// </summary>
        public static SerSelectionSet Create(SelectionSet selection_set)
        {
            // Only sets backed by a search are captured; a null set or one whose HasSearch is
            // false yields null, so callers must handle a null result.
            if (selection_set == null || !selection_set.HasSearch) return null;
            SerSelectionSet serSets = new SerSelectionSet();
            serSets.m_conditions = new List<SerSearchCondition>();
            serSets.m_name = selection_set.DisplayName;
            // Conditions are wrapped one by one in their original order, and ToSelectionSet
            // replays them in that same order.
            foreach (SearchCondition condition in selection_set.Search.SearchConditions)
            {
                SerSearchCondition serSerach = new SerSearchCondition(condition);
                serSets.m_conditions.Add(serSerach);
            }
            return serSets;
        }

        /// <summary>
        /// Convert to navis selection set
        /// </summary>
        public SelectionSet ToSelectionSet()
        {
            // Any exception while rebuilding is swallowed and the method falls through to return
            // null, so null covers both an empty object and a failed conversion.
            try
            {
                // With a null or empty condition list the result is null rather than a search
                // without conditions.
                if (m_conditions == null || m_conditions.Count == 0) return null;
                Search search = new Search();
                foreach(var condition in m_conditions)
                {
                    search.SearchConditions.Add(condition.ToSearchCondition());
                }
                SelectionSet SelSet = new SelectionSet(search);
                SelSet.DisplayName = m_name;
                return SelSet;

            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Search conditions of SerSelectionSet
        /// </summary>
        public List<SerSearchCondition> m_conditions { get; set; }

        /// <summary>
        /// Name of Selection set
        /// </summary>
        public string m_name { get; set; }
        

        /// <summary>
        /// Alias of Deserialize
        /// </summary>
        public static SerSelectionSet Deserialize(Stream stream)
		{
            SerSelectionSet instance = new SerSelectionSet();
			Deserialize(stream, instance);
			return instance;
		}

        /// <summary>
        /// Alias of DeserializeLengthDelimited
        /// </summary>
        public static SerSelectionSet DeserializeLengthDelimited(Stream stream)
		{
            SerSelectionSet instance = new SerSelectionSet();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
        /// <summary>
        /// Alias of DeserializeLength
        /// </summary>
        public static SerSelectionSet DeserializeLength(Stream stream, int length)
		{
            SerSelectionSet instance = new SerSelectionSet();
			DeserializeLength(stream, length, instance);
			return instance;
		}

        /// <summary>
        /// Alias of Deserialize
        /// </summary>
        public static SerSelectionSet Deserialize(byte[] buffer)
		{
            SerSelectionSet instance = new SerSelectionSet();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
        /// <summary>
        /// Alias of Deserialize
        /// </summary>
        public static SerSelectionSet Deserialize(byte[] buffer, SerSelectionSet instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

        /// <summary>
        /// Alias of Deserialize Method with parsing of serializing object
        /// </summary>
        public static SerSelectionSet Deserialize(Stream stream, SerSelectionSet instance)
		{
			// The list is created only if missing, so reading into an instance that already has
			// conditions appends to them while the name is replaced; reading twice into one
			// instance doubles the conditions.
			if (instance.m_conditions == null)
                instance.m_conditions = new List<SerSearchCondition>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				// End of stream between fields is the normal end of this unbounded read, so the
				// stream must hold exactly one message.
				if (keyByte == -1)
					break;
				
				switch(keyByte)
				{
					// Key byte 10 is field 1 with wire type 2 (length-delimited): one nested,
					// length-prefixed SerSearchCondition per occurrence.
					case 10:
						instance.m_conditions.Add(SerSearchCondition.DeserializeLengthDelimited(stream));
						continue;
					// Key byte 18 is field 2, length-delimited: the name string; if it appears
					// more than once the last value wins.
					case 18:
						instance.m_name = ProtocolParser.ReadString(stream);
						continue;
					default:
					{
						// Any other byte starts an unknown or multi-byte key; ReadKey completes
						// it, field 0 is rejected as corrupt input, and other fields are skipped
						// by wire type.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			
			
			return instance;
		}
		



        /// <summary>
        /// Alias of Deserialize Method with parsing length of serializing object
        /// </summary>
        public static SerSelectionSet DeserializeLengthDelimited(Stream stream, SerSelectionSet instance)
		{
			if (instance.m_conditions == null)
				instance.m_conditions = new List<SerSearchCondition>();
			// The varint prefix is the body size counted from just after the prefix: a prefix of
			// 12 read when Position has reached 40 ends the body at 52.
			long length = ProtocolParser.ReadUInt32(stream);
			
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						instance.m_conditions.Add(SerSearchCondition.DeserializeLengthDelimited(stream));
						continue;
					case 18:
						instance.m_name = ProtocolParser.ReadString(stream);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			
			// A nested field that ran past the announced end leaves Position beyond it, which is
			// raised as an error instead of reading on into the next message.
			if (stream.Position != length)
				throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}




        /// <summary>
        /// Alias of Deserialize Method with parsing length of serializing object
        /// </summary>
        public static SerSelectionSet DeserializeLength(Stream stream, int length, SerSelectionSet instance)
		{
			if (instance.m_conditions == null)
				instance.m_conditions = new List<SerSearchCondition>();
			// The caller supplies the body length, so no prefix is read; a length of 0 reads
			// nothing.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						instance.m_conditions.Add(SerSearchCondition.DeserializeLengthDelimited(stream));
						continue;
					case 18:
						instance.m_name = ProtocolParser.ReadString(stream);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			
			if(stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}

        /// <summary>
        /// Alias of Serialize Method with writing all information about serializing object to stream
        /// </summary>
        public static void Serialize(Stream stream, SerSelectionSet instance)
		{
			// Each condition is written to a pooled temporary stream first so its byte length is
			// known for the varint prefix that DeserializeLengthDelimited expects; a null or empty
			// list writes no field 1.
			if (instance.m_conditions != null)
			{
				foreach(var element in instance.m_conditions)
				{
					stream.WriteByte(10);
					using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						SerSearchCondition.Serialize(ms, element);
						ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
						ms.WriteTo(stream);
					}
				}
			}
			
			// A null name writes nothing and reads back as null; an empty string is still written
			// and reads back as empty.
			if (instance.m_name != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.m_name);
			}
		}

        /// <summary>
        /// Alias of Serialize Method with writing all information about serializing object to byte array
        /// </summary>
        public static byte[] SerializeToBytes(SerSelectionSet instance)
		{
			// ToArray copies the bytes into a new array before the using block disposes the pooled
			// stream.
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				SerSelectionSet.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
