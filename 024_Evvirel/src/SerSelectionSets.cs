/*
 * Holds a tree of named selection-set groups and a container that bundles that tree with other
 * selection data, and reads and writes both in protocol buffer wire format through the SilentOrbit
 * ProtocolParser helpers. SerSelectionSets nodes carry a group name, child nodes and a list of
 * integers; children are nested length-prefixed messages, so serializing and deserializing both
 * recurse down the tree. serNavisSelections stores one root SerSelectionSets plus lists of
 * key_val_m_SelSet and Key_Value_m_swn entries, and only those three members take part in the wire
 * format. Its dictionary of SerSelectionSet values and its m_selected_window_nodes list are never
 * read or written by these methods. As in SerSelectionSet, the Deserialize overloads differ only
 * in how the message end is found.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using Microsoft.IO;
using Autodesk.Navisworks.Api;
using System.Linq;

namespace Evvirel
{
	/// <summary>
	/// Sets Of Navis Selection
	/// </summary>
	public class SerSelectionSets
	{

        /// <summary>
        /// Constructor of SerSelectionSets
        /// </summary>
        public SerSelectionSets()
        {
            // Both lists start empty rather than null, so a new node can be filled or serialized
            // without null checks; m_groupName stays null and is then left out of the output.
            m_SerCollection = new List<SerSelectionSets>();
            m_hash_items = new List<int>();
        }

        /// <summary>
        /// Constructor of SerSelectionSets (Custom conctructor)
        /// </summary>
        /// <param name="groupName"></param>
        public SerSelectionSets(string groupName)
        {
            // Same as the default constructor but named; a null groupName behaves like the default
            // constructor.
            m_groupName = groupName;
            m_SerCollection = new List<SerSelectionSets>();
            m_hash_items = new List<int>();
        }

        /// <summary>
        /// Field 1 on the wire; written only when not null, and replaced by the last field 1 read.
        /// </summary>
        public string m_groupName { get; set; }

        /// <summary>
        /// Child nodes, field 2 on the wire, each a nested length-prefixed SerSelectionSets;
        /// nesting depth is bounded only by the call stack, since Serialize and
        /// DeserializeLengthDelimited recurse once per level.
        /// </summary>
        public List<SerSelectionSets> m_SerCollection { get; set; }


        /// <summary>
        /// Field 3 on the wire, written as one varint per element rather than a packed block; order
        /// and duplicates are kept as written.
        /// </summary>
        public List<int> m_hash_items { get; set; }

        
        /// <summary>
        /// Alias of Deserialize
        /// </summary>
        public static SerSelectionSets Deserialize(Stream stream)
		{
            SerSelectionSets instance = new SerSelectionSets();
			Deserialize(stream, instance);
			return instance;
		}

        /// <summary>
        /// Alias of DeserializeLengthDelimited
        /// </summary>
        public static SerSelectionSets DeserializeLengthDelimited(Stream stream)
		{
            SerSelectionSets instance = new SerSelectionSets();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
        /// <summary>
        /// Alias of DeserializeLength
        /// </summary>
        public static SerSelectionSets DeserializeLength(Stream stream, int length)
		{
            SerSelectionSets instance = new SerSelectionSets();
			DeserializeLength(stream, length, instance);
			return instance;
		}

        /// <summary>
        /// Alias of Deserialize
        /// </summary>
        public static SerSelectionSets Deserialize(byte[] buffer)
		{
            SerSelectionSets instance = new SerSelectionSets();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
        /// <summary>
        /// Alias of Deserialize
        /// </summary>
        public static SerSelectionSets Deserialize(byte[] buffer, SerSelectionSets instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

        /// <summary>
        /// Alias of Deserialize Method with parsing of serializing object
        /// </summary>
        public static SerSelectionSets Deserialize(Stream stream, SerSelectionSets instance)
		{
			// Lists are created only if missing, so reading into an existing node appends children
			// and integers to what it already holds, while the group name is replaced.
			if (instance.m_SerCollection == null)
                instance.m_SerCollection = new List<SerSelectionSets>();
            if (instance.m_hash_items == null)
                instance.m_hash_items = new List<int>();
            while (true)
			{
				int keyByte = stream.ReadByte();
				// End of stream between fields ends this unbounded read normally, so the stream
				// must hold exactly this one message.
				if (keyByte == -1)
					break;
				
				switch(keyByte)
				{
					case 10:
						// Key byte 10 is field 1 with wire type 2: the group name string.
						instance.m_groupName = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						// Key byte 18 is field 2, length-delimited: a child node, read recursively
						// with its own prefix and appended in stream order.
						instance.m_SerCollection.Add(SerSelectionSets.DeserializeLengthDelimited(stream));
						continue;
                    case 24:
                        // Key byte 24 is field 3 with wire type 0 (varint). The value is read as
                        // 64 bits and cast to int, which keeps the low 32 bits in the default
                        // unchecked context and undoes the sign extension from Serialize: -1 is
                        // written as 18446744073709551615 and reads back as -1.
                        instance.m_hash_items.Add((int)ProtocolParser.ReadUInt64(stream));
                        continue;
                    default:
					{
						// Other bytes begin an unknown or multi-byte key; ReadKey completes it,
						// field 0 is rejected as corrupt, and anything else is skipped by wire
						// type.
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
        public static SerSelectionSets DeserializeLengthDelimited(Stream stream, SerSelectionSets instance)
		{
			if (instance.m_SerCollection == null)
				instance.m_SerCollection = new List<SerSelectionSets>();
            if (instance.m_hash_items == null)
                instance.m_hash_items = new List<int>();
			// The varint prefix is the body size counted from just after the prefix, so the end is
			// the prefix plus the current Position: a prefix of 7 read at position 20 ends the
			// body at 27.
			long length = ProtocolParser.ReadUInt32(stream);
			
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				// Data ending before the announced end is an error, because the prefix promised
				// more bytes.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						instance.m_groupName = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.m_SerCollection.Add(SerSelectionSets.DeserializeLengthDelimited(stream));
						continue;
                    case 24:
                        instance.m_hash_items.Add((int)ProtocolParser.ReadUInt64(stream));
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
			
			// A nested child or string that ran past the announced end is raised as an error
			// instead of leaving the caller at a wrong position.
			if (stream.Position != length)
				throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
        /// <summary>
        /// Alias of Deserialize Method with parsing length of serializing object
        /// </summary>
        public static SerSelectionSets DeserializeLength(Stream stream, int length, SerSelectionSets instance)
		{
			if (instance.m_SerCollection == null)
				instance.m_SerCollection = new List<SerSelectionSets>();
            if (instance.m_hash_items == null)
                instance.m_hash_items = new List<int>();
            // The caller supplies the body length and no prefix is read; otherwise this matches
            // DeserializeLengthDelimited, including the overrun check.
            long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						instance.m_groupName = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.m_SerCollection.Add(SerSelectionSets.DeserializeLengthDelimited(stream));
						continue;
                    case 24:
                        instance.m_hash_items.Add((int)ProtocolParser.ReadUInt64(stream));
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
        public static void Serialize(Stream stream, SerSelectionSets instance)
		{
			// Fields are written in the order 1, 2, 3, though the readers accept them in any
			// order.
			if (instance.m_groupName != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.m_groupName);
			}
			
			if (instance.m_SerCollection != null)
			{
				foreach(var element in instance.m_SerCollection)
				{
					stream.WriteByte(18);
					// Each child is serialized into a pooled temporary stream first so its byte
					// length can be written as the varint prefix before the body; this recursion
					// writes the whole subtree.
					using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						SerSelectionSets.Serialize(ms, element);
						ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
						ms.WriteTo(stream);
					}
				}
			}

            if (instance.m_hash_items != null)
            {
                foreach (var element in instance.m_hash_items)
                {
                    stream.WriteByte(24);
                    // Casting an int to ulong sign-extends, so negative values take the full
                    // 10-byte varint form while non-negative values stay short; the reader's cast
                    // back to int restores the original value.
                    ProtocolParser.WriteUInt64(stream, (ulong)element);
                }
            }
            
        }
        
        /// <summary>
        /// Alias of Serialize Method with writing all information about serializing object to byte array
        /// </summary>
        public static byte[] SerializeToBytes(SerSelectionSets instance)
		{
			// ToArray copies the bytes into a new array before the pooled stream is disposed.
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				SerSelectionSets.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
    }

    /// <summary>
    /// All about saved selections
    /// </summary>
    public class serNavisSelections
    {
        /// <summary>
        /// Not part of the wire format: none of the Serialize or Deserialize methods in this class
        /// read or write it.
        /// </summary>
        public List<KeyValuePair<string, List<string>>> m_selected_window_nodes;

        /// <summary>
        /// Serializated list of Selection sets 
        /// </summary>
        public Dictionary<int, SerSelectionSet> m_SelectionSets = new Dictionary<int, SerSelectionSet>();

        /// <summary>
        /// Constructor of serNavisSelections
        /// </summary>
        public serNavisSelections()
        {
            // The proto lists and m_selected_window_nodes start empty, m_SelectionSets gets its
            // empty dictionary from the field initializer, and m_recurse_Sets stays null until
            // read or assigned.
            m_SelectionSets_proto = new List<key_val_m_SelSet>();
            m_selected_window_nodes_proto = new List<Key_Value_m_swn>();
            m_selected_window_nodes = new List<KeyValuePair<string, List<string>>>();
        }

        /// <summary>
        /// Constructor of serNavisSelections (Custom Constructor)
        /// </summary>
        /// <param name="recurce_select"></param>
        /// <param name="serSelCol"></param>
        public serNavisSelections(SerSelectionSets recurce_select, Dictionary<int, SerSelectionSet> serSelCol)
        {
            // The tree and the dictionary are stored by reference, so later changes by the caller
            // show up here. m_selected_window_nodes is not assigned in this constructor and is
            // null afterwards, and a null serSelCol replaces the initializer's dictionary with
            // null.
            m_recurse_Sets = recurce_select;
            m_SelectionSets = serSelCol;
            m_SelectionSets_proto = new List<key_val_m_SelSet>();
            m_selected_window_nodes_proto = new List<Key_Value_m_swn>();
        }

        /// <summary>
        /// Root of the group tree, field 1 on the wire; written only when not null.
        /// </summary>
        public SerSelectionSets m_recurse_Sets { get; set; }

        /// <summary>
        /// Field 2 on the wire, one length-prefixed key_val_m_SelSet message per element.
        /// </summary>
        public List<key_val_m_SelSet> m_SelectionSets_proto { get; set; }

        /// <summary>
        /// Field 3 on the wire (key byte 26, length-delimited), one Key_Value_m_swn message per
        /// element.
        /// </summary>
        public List<Key_Value_m_swn> m_selected_window_nodes_proto { get; set; }
        

        /// <summary>
        /// Alias of Deserialize
        /// </summary>
        public static serNavisSelections Deserialize(Stream stream)
        {
            serNavisSelections instance = new serNavisSelections();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Alias of DeserializeLengthDelimited
        /// </summary>
        public static serNavisSelections DeserializeLengthDelimited(Stream stream)
        {
            serNavisSelections instance = new serNavisSelections();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Alias of DeserializeLength
        /// </summary>
        public static serNavisSelections DeserializeLength(Stream stream, int length)
        {
            serNavisSelections instance = new serNavisSelections();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Alias of Deserialize
        /// </summary>
        public static serNavisSelections Deserialize(byte[] buffer)
        {
            serNavisSelections instance = new serNavisSelections();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Alias of Deserialize
        /// </summary>
        public static serNavisSelections Deserialize(byte[] buffer, serNavisSelections instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Alias of Deserialize Method with parsing of serializing object
        /// </summary>
        public static serNavisSelections Deserialize(Stream stream, serNavisSelections instance)
        {
            // Only the two proto lists are prepared; deserialization never touches m_SelectionSets
            // or m_selected_window_nodes, which keep whatever the constructor or caller put there.
            if (instance.m_SelectionSets_proto == null)
                instance.m_SelectionSets_proto = new List<key_val_m_SelSet>();
            if (instance.m_selected_window_nodes_proto == null)
                instance.m_selected_window_nodes_proto = new List<Key_Value_m_swn>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    case 10:
                        // The first field 1 creates the root tree; if a root already exists, or a
                        // second field 1 follows, the data is merged into it, with children and
                        // integers appended and the group name replaced.
                        if (instance.m_recurse_Sets == null)
                            instance.m_recurse_Sets = SerSelectionSets.DeserializeLengthDelimited(stream);
                        else
                            SerSelectionSets.DeserializeLengthDelimited(stream, instance.m_recurse_Sets);
                        continue;
                    case 18:
                        // Key byte 18 is field 2, length-delimited; each occurrence adds one
                        // element in stream order.
                        instance.m_SelectionSets_proto.Add(key_val_m_SelSet.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        // Key byte 26 is field 3 with wire type 2, a nested length-prefixed
                        // message per element.
                        instance.m_selected_window_nodes_proto.Add(Key_Value_m_swn.DeserializeLengthDelimited(stream));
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


            return instance;
        }

        /// <summary>
        /// Alias of Deserialize Method with parsing length of serializing object
        /// </summary>
        public static serNavisSelections DeserializeLengthDelimited(Stream stream, serNavisSelections instance)
        {
            if (instance.m_SelectionSets_proto == null)
                instance.m_SelectionSets_proto = new List<key_val_m_SelSet>();
            if (instance.m_selected_window_nodes_proto == null)
                instance.m_selected_window_nodes_proto = new List<Key_Value_m_swn>();
            // The body length is the varint prefix measured from just after it; reading stops at
            // that position, and data ending earlier or a nested message overrunning it raises an
            // exception.
            long length = ProtocolParser.ReadUInt32(stream);

            length += stream.Position;
            while (stream.Position < length)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        if (instance.m_recurse_Sets == null)
                            instance.m_recurse_Sets = SerSelectionSets.DeserializeLengthDelimited(stream);
                        else
                            SerSelectionSets.DeserializeLengthDelimited(stream, instance.m_recurse_Sets);
                        continue;
                    case 18:
                        instance.m_SelectionSets_proto.Add(key_val_m_SelSet.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        instance.m_selected_window_nodes_proto.Add(Key_Value_m_swn.DeserializeLengthDelimited(stream));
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

            if (stream.Position != length)
                throw new System.InvalidOperationException("Read past max limit");

            return instance;
        }

        /// <summary>
        /// Alias of Deserialize Method with parsing length of serializing object
        /// </summary>
        public static serNavisSelections DeserializeLength(Stream stream, int length, serNavisSelections instance)
        {
            if (instance.m_SelectionSets_proto == null)
                instance.m_SelectionSets_proto = new List<key_val_m_SelSet>();
            if (instance.m_selected_window_nodes_proto == null)
                instance.m_selected_window_nodes_proto = new List<Key_Value_m_swn>();
            // Caller-supplied length instead of a prefix; otherwise identical to
            // DeserializeLengthDelimited, including merging into an existing root.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                switch (keyByte)
                {   
                    case 10:
                        if (instance.m_recurse_Sets == null)
                            instance.m_recurse_Sets = SerSelectionSets.DeserializeLengthDelimited(stream);
                        else
                            SerSelectionSets.DeserializeLengthDelimited(stream, instance.m_recurse_Sets);
                        continue;
                    case 18:
                        instance.m_SelectionSets_proto.Add(key_val_m_SelSet.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        instance.m_selected_window_nodes_proto.Add(Key_Value_m_swn.DeserializeLengthDelimited(stream));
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

            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");

            return instance;
        }

        /// <summary>
        /// Alias of Serialize Method with writing all information about serializing object to stream
        /// </summary>
        public static void Serialize(Stream stream, serNavisSelections instance)
        {
            // The root is written as a single length-prefixed field 1; buffering it in a pooled
            // stream gives the size for the prefix, and SerSelectionSets.Serialize recurses over
            // the whole tree.
            if (instance.m_recurse_Sets != null)
            {
                var element = instance.m_recurse_Sets;
                stream.WriteByte(10);
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SerSelectionSets.Serialize(ms, element);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    ms.WriteTo(stream);
                }
            }

            // Null or empty proto lists write nothing, and they read back as empty lists rather
            // than null.
            if (instance.m_SelectionSets_proto != null)
            {
                foreach (var element in instance.m_SelectionSets_proto)
                {
                    stream.WriteByte(18);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        key_val_m_SelSet.Serialize(ms, element);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        ms.WriteTo(stream);
                    }
                }
            }
            if (instance.m_selected_window_nodes_proto != null)
            {
                foreach (var element in instance.m_selected_window_nodes_proto)
                {
                    stream.WriteByte(26);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Key_Value_m_swn.Serialize(ms, element);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        ms.WriteTo(stream);
                    }
                }
            }
        }

        /// <summary>
        /// Alias of Serialize Method with writing all information about serializing object to byte array
        /// </summary>
        public static byte[] SerializeToBytes(serNavisSelections instance)
        {
            // Serializes into a pooled stream and copies the bytes into a new array before the
            // stream is disposed.
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
