/*
 * Describes a scene and reads and writes it in the protocol buffers wire format with the
 * SilentOrbit ProtocolParser helpers. The scene holds a major and minor version, units, lists of
 * textures, materials, meshes, object descriptions and mesh objects, a string dictionary, a
 * component list marked obsolete and four blob sections. Like PhaseDef, its convenience overloads
 * forward to three readers that differ only in where the message ends: end of stream, a varint
 * length prefix, or a length the caller gives. Each reader first resets the version and units
 * defaults and makes sure the lists exist, then appends repeated items and merges nested messages
 * into existing ones. Child types parse and write themselves through their own static
 * DeserializeLengthDelimited and Serialize, so the field layout here must stay in step with them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vimexp
{

    public class SceneDef
    {
        /// <summary>
        /// Field 1, a varint; every reader resets it to 1 before parsing, so a message without it
        /// reads as 1.
        /// </summary>
        public int major_version {get;set;}
        /// <summary>
        /// Field 2, a varint; every reader resets it to 0 before parsing.
        /// </summary>
        public int minor_version {get;set;}
        /// <summary>
        /// Field 3, a varint; readers reset it to enum value 3, and Serialize omits it while it
        /// equals 3, so that value round-trips through its absence.
        /// </summary>
        public vim.Units units {get;set;}
        /// <summary>
        /// Fields 5 to 9 are repeated length-prefixed messages in this order: textures, materials,
        /// meshes, object_descs, objects. Readers create a missing list and append to it, and never
        /// clear it.
        /// </summary>
        public List<TextureDesc> textures {get;set;}
        public List<MaterialDesc> materials {get;set;}
        public List<MeshDesc> meshes {get;set;}
        public List<ObjectDesc> object_descs {get;set;}
        public List<MeshObject> objects {get;set;}
        /// <summary>
        /// Field 10, a single nested message; a second occurrence in the input merges into the
        /// existing dictionary instead of replacing it.
        /// </summary>
        public StringDict string_dict {get;set;}
        
        /// <summary>
        /// Field 13; despite the Obsolete mark it is still parsed into and written from this list,
        /// and readers create it like the other lists.
        /// </summary>
        [Obsolete("Deleted from vimexp, but is kept in spcore")]
        public List<Component> components {get;set;}
        /// <summary>
        /// Fields 14 to 17 are single blob sections. Fields 14 and 15 have one-byte keys, while 16
        /// (object_blobs) and 17 (component_blobs) need two-byte keys, which changes how the code
        /// below reads and writes them.
        /// </summary>
        public ObjBlobDef mesh_blobs {get;set;}
        public ObjBlobDef object_desc_blobs {get;set;}
        public ObjBlobDef object_blobs {get;set;}
        public ObjBlobDef component_blobs {get;set;}
        
        #region Standard ProtoBuf Implementation
        /// <summary>
        /// Reads until end of stream, so the stream must contain this message and nothing after it.
        /// </summary>
        public static SceneDef Deserialize(Stream stream)
        {
            var instance = new SceneDef();
            Deserialize(stream, instance);
            return instance;
        }

        public static SceneDef DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SceneDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SceneDef DeserializeLength(Stream stream, int length)
        {
            var instance = new SceneDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SceneDef Deserialize(byte[] buffer)
        {
            var instance = new SceneDef();
            using (var ms = new MemoryStream(buffer))
            {
                Deserialize(ms, instance);
            }
            return instance;
        }

        /// <summary>
        /// Merging appends to the instance's lists, so deserializing a buffer with three textures
        /// into an instance that already has three leaves six.
        /// </summary>
        public static SceneDef Deserialize(byte[] buffer, SceneDef instance)
        {
            using (var ms = new MemoryStream(buffer))
            {
                Deserialize(ms, instance);
            }
            return instance;
        }

        public static SceneDef Deserialize(Stream stream, SceneDef instance)
        {
            // Version and units are reset here rather than in a constructor, so they also apply
            // when merging into an instance with other values; the lists, string_dict and blobs
            // are not reset.
            instance.major_version = 1;
            instance.minor_version = 0;
            instance.units = (vim.Units)3;
            // A list is created only when null, which lets the handlers below call Add without
            // null checks; a list that already has items is kept and extended.
            if(instance.textures == null)
                instance.textures = new List<TextureDesc>();
            if(instance.materials == null)
                instance.materials = new List<MaterialDesc>();
            if(instance.meshes == null)
                instance.meshes = new List<MeshDesc>();
            if(instance.object_descs == null)
                instance.object_descs = new List<ObjectDesc>();
            if(instance.objects == null)
                instance.objects = new List<MeshObject>();
            // The obsolete components list is initialized too, because field 13 is still parsed.
            if(instance.components == null)
                instance.components = new List<Component>();
            while(true)
            {
                // Every key that fits in one byte (fields 1 to 15) is matched as a raw byte below;
                // ReadByte returning -1 is the normal way out of this loop.
                int key = stream.ReadByte();
                if(key == -1)
                    break;
                switch(key)
                {
                    // 8 is field 1 << 3 | wire type 0 (varint).
                    case 8:
                        // The int cast keeps the low 32 bits of the varint.
                        instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    // 24 is field 3 as a varint; the raw number is cast to vim.Units whether or
                    // not a member has that number.
                    case 24:
                        instance.units = (vim.Units)ProtocolParser.ReadUInt64(stream);
                        continue;
                    // 42 is field 5 << 3 | 2 (length-delimited); each occurrence adds one texture,
                    // so stream order becomes list order.
                    case 42:
                        instance.textures.Add(TextureDesc.DeserializeLengthDelimited(stream));
                        continue;
                    // 50 is field 6 << 3 | 2.
                    case 50:
                        instance.materials.Add(MaterialDesc.DeserializeLengthDelimited(stream));
                        continue;
                    // 58 is field 7 << 3 | 2.
                    case 58:
                        instance.meshes.Add(MeshDesc.DeserializeLengthDelimited(stream));
                        continue;
                    // 66 is field 8 << 3 | 2.
                    case 66:
                        instance.object_descs.Add(ObjectDesc.DeserializeLengthDelimited(stream));
                        continue;
                    // 74 is field 9 << 3 | 2.
                    case 74:
                        instance.objects.Add(MeshObject.DeserializeLengthDelimited(stream));
                        continue;
                    // 82 is field 10 << 3 | 2; the first occurrence creates the dictionary, and
                    // later ones are parsed into that same object following protobuf's merge rule
                    // for single nested messages.
                    case 82:
                        if(instance.string_dict == null)
                            instance.string_dict = StringDict.DeserializeLengthDelimited(stream);
                        else
                            StringDict.DeserializeLengthDelimited(stream, instance.string_dict);
                        continue;
                    // 106 is field 13 << 3 | 2; fields 4, 11 and 12 have no case and fall through
                    // to the default skip.
                    case 106:
                        instance.components.Add(Component.DeserializeLengthDelimited(stream));
                        continue;
                    // 114 is field 14 << 3 | 2, created or merged like string_dict.
                    case 114:
                        if(instance.mesh_blobs == null)
                            instance.mesh_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
                        else
                            ObjBlobDef.DeserializeLengthDelimited(stream, instance.mesh_blobs);
                        continue;
                    // 122 is field 15 << 3 | 2, the last field whose key fits in one byte.
                    case 122:
                        if(instance.object_desc_blobs == null)
                            instance.object_desc_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
                        else
                            ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_desc_blobs);
                        continue;

                    default:
                        // Other first bytes go to ReadKey, which finishes decoding multi-byte
                        // keys; for field 16 the bytes 130, 1 give 2 from the low seven bits of
                        // 130 plus 1 × 128, which is 130 = 16 << 3 | 2.
                        Key pkey = ProtocolParser.ReadKey((byte)key, stream);
                        // This switch is on the field number rather than the raw key, so the
                        // handlers for 16 and 17 check the wire type themselves.
                        switch(pkey.Field)
                        {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            // Field 16 fills object_blobs when it arrives length-delimited; the
                            // first occurrence creates the object and later ones merge into it.
                            case 16:
                            {
                                if(pkey.WireType != Wire.LengthDelimited)
                                    continue;
                                if(instance.object_blobs == null)
                                    instance.object_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
                                else
                                    ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_blobs);
                                continue;
                            }
                            // Field 17 fills component_blobs; its key bytes are 138, 1, since 17
                            // << 3 | 2 = 138.
                            case 17:
                            {
                                if(pkey.WireType != Wire.LengthDelimited)
                                    continue;
                                if(instance.component_blobs == null)
                                    instance.component_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
                                else
                                    ObjBlobDef.DeserializeLengthDelimited(stream, instance.component_blobs);
                                continue;
                            }
                            // Remaining fields, such as 4, 11, 12 or any number above 17, have
                            // their values skipped according to their wire type.
                            default:
                                ProtocolParser.SkipKey(stream, pkey);
                                break;
                        }
                        // Leaves the outer switch after a skip so the loop reads the next key; the
                        // continue statements above jump straight back to the loop instead.
                        break;
                }
            }
            return instance;
        }

        /// <summary>
        /// Same field handling as the unbounded reader, but the message ends at the length given by
        /// a varint prefix.
        /// </summary>
        public static SceneDef DeserializeLengthDelimited(Stream stream, SceneDef instance)
        {
            instance.major_version = 1;
            instance.minor_version = 0;
            instance.units = (vim.Units)3;
            if(instance.textures == null)
                instance.textures = new List<TextureDesc>();
            if(instance.materials == null)
                instance.materials = new List<MaterialDesc>();
            if(instance.meshes == null)
                instance.meshes = new List<MeshDesc>();
            if(instance.object_descs == null)
                instance.object_descs = new List<ObjectDesc>();
            if(instance.objects == null)
                instance.objects = new List<MeshObject>();
            if(instance.components == null)
                instance.components = new List<Component>();
            // The prefix is read after the defaults are set but before any field, so the limit
            // counts from the first field byte; for example, a prefix of 40 read when Position
            // becomes 10 gives a limit of 50.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                // Overshooting the limit means a nested value ran past this message's end, and
                // this is reported rather than tolerated.
                if(stream.Position >= limit)
                {
                    if(stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }
                int key = stream.ReadByte();
                // End of stream before the limit is an error here, unlike in the unbounded reader.
                if(key == -1)
                    throw new EndOfStreamException();
                switch(key)
                {
                    // The keys and handlers match the unbounded reader one for one, so a change to
                    // any case must be repeated there and in DeserializeLength.
                    case 8:
                        instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.units = (vim.Units)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 42:
                        // Each nested message reads its own length prefix and stops at its end,
                        // which keeps Position aligned for the outer limit check.
                        instance.textures.Add(TextureDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 50:
                        instance.materials.Add(MaterialDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 58:
                        instance.meshes.Add(MeshDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 66:
                        instance.object_descs.Add(ObjectDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        instance.objects.Add(MeshObject.DeserializeLengthDelimited(stream));
                        continue;
                    case 82:
                        if(instance.string_dict == null)
                            instance.string_dict = StringDict.DeserializeLengthDelimited(stream);
                        else
                            StringDict.DeserializeLengthDelimited(stream, instance.string_dict);
                        continue;
                    case 106:
                        // Components are still appended here, as in the other readers.
                        instance.components.Add(Component.DeserializeLengthDelimited(stream));
                        continue;
                    case 114:
                        if(instance.mesh_blobs == null)
                            instance.mesh_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
                        else
                            ObjBlobDef.DeserializeLengthDelimited(stream, instance.mesh_blobs);
                        continue;
                    case 122:
                        if(instance.object_desc_blobs == null)
                            instance.object_desc_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
                        else
                            ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_desc_blobs);
                        continue;

                    default:
                        // As in the unbounded reader, fields 16 and 17 arrive through this path
                        // because their keys take two bytes.
                        Key pkey = ProtocolParser.ReadKey((byte)key, stream);
                        switch(pkey.Field)
                        {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                            {
                                if(pkey.WireType != Wire.LengthDelimited)
                                    continue;
                                if(instance.object_blobs == null)
                                    instance.object_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
                                else
                                    ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_blobs);
                                continue;
                            }
                            case 17:
                            {
                                if(pkey.WireType != Wire.LengthDelimited)
                                    continue;
                                if(instance.component_blobs == null)
                                    instance.component_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
                                else
                                    ObjBlobDef.DeserializeLengthDelimited(stream, instance.component_blobs);
                                continue;
                            }
                            default:
                                ProtocolParser.SkipKey(stream, pkey);
                                break;
                        }
                        break;
                }
            }
            return instance;
        }

        /// <summary>
        /// Same loop as the length-delimited reader, with the length supplied by the caller instead
        /// of read from the stream.
        /// </summary>
        public static SceneDef DeserializeLength(Stream stream, int length, SceneDef instance)
        {
            instance.major_version = 1;
            instance.minor_version = 0;
            instance.units = (vim.Units)3;
            if(instance.textures == null)
                instance.textures = new List<TextureDesc>();
            if(instance.materials == null)
                instance.materials = new List<MaterialDesc>();
            if(instance.meshes == null)
                instance.meshes = new List<MeshDesc>();
            if(instance.object_descs == null)
                instance.object_descs = new List<ObjectDesc>();
            if(instance.objects == null)
                instance.objects = new List<MeshObject>();
            if(instance.components == null)
                instance.components = new List<Component>();
            // For example, Position 200 and length 64 give a limit of 264, and the loop must end
            // with Position exactly at 264.
            long limit = stream.Position + length;
            while(true)
            {
                if(stream.Position >= limit)
                {
                    if(stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }
                int key = stream.ReadByte();
                if(key == -1)
                    throw new EndOfStreamException();
                switch(key)
                {
                    case 8:
                        instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.units = (vim.Units)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 42:
                        instance.textures.Add(TextureDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 50:
                        instance.materials.Add(MaterialDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 58:
                        instance.meshes.Add(MeshDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 66:
                        instance.object_descs.Add(ObjectDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        instance.objects.Add(MeshObject.DeserializeLengthDelimited(stream));
                        continue;
                    case 82:
                        if(instance.string_dict == null)
                            instance.string_dict = StringDict.DeserializeLengthDelimited(stream);
                        else
                            StringDict.DeserializeLengthDelimited(stream, instance.string_dict);
                        continue;
                    case 106:
                        instance.components.Add(Component.DeserializeLengthDelimited(stream));
                        continue;
                    // Blob sections keep the create-then-merge pattern in every reader, so
                    // repeated occurrences combine rather than overwrite.
                    case 114:
                        if(instance.mesh_blobs == null)
                            instance.mesh_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
                        else
                            ObjBlobDef.DeserializeLengthDelimited(stream, instance.mesh_blobs);
                        continue;
                    case 122:
                        if(instance.object_desc_blobs == null)
                            instance.object_desc_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
                        else
                            ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_desc_blobs);
                        continue;

                    default:
                        Key pkey = ProtocolParser.ReadKey((byte)key, stream);
                        switch(pkey.Field)
                        {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                            {
                                if(pkey.WireType != Wire.LengthDelimited)
                                    continue;
                                if(instance.object_blobs == null)
                                    instance.object_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
                                else
                                    ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_blobs);
                                continue;
                            }
                            case 17:
                            {
                                if(pkey.WireType != Wire.LengthDelimited)
                                    continue;
                                if(instance.component_blobs == null)
                                    instance.component_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
                                else
                                    ObjBlobDef.DeserializeLengthDelimited(stream, instance.component_blobs);
                                continue;
                            }
                            default:
                                ProtocolParser.SkipKey(stream, pkey);
                                break;
                        }
                        break;
                }
            }
            return instance;
        }

        /// <summary>
        /// Writes fields in ascending field number. Each list item or nested message is first
        /// serialized into a pooled buffer so its byte length can be written as a prefix before the
        /// bytes are copied across.
        /// </summary>
        public static void Serialize(Stream stream, SceneDef instance)
        {
            // Major and minor versions are written unconditionally, even when they equal the
            // reader defaults of 1 and 0.
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.major_version);
            
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.minor_version);
            
            // Units is left out only when it equals 3, the value readers reset to, so it still
            // reads back as 3.
            if(instance.units != (vim.Units)3)
            {
                stream.WriteByte(24);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.units);
            }
            
            // A null list and an empty list both write nothing, and both read back as an empty
            // list.
            if(instance.textures != null)
            {
                foreach(var item in instance.textures)
                {
                    stream.WriteByte(42);
                    // Each item gets its own pooled buffer; the size is taken after the child has
                    // written, so the prefix matches the bytes exactly.
                    using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        TextureDesc.Serialize(ms, item);
                        uint size = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, size);
                        // WriteTo copies the buffer's contents into the target stream after the
                        // length prefix.
                        ms.WriteTo(stream);
                    }
                }
            }
            
            if(instance.materials != null)
            {
                foreach(var item in instance.materials)
                {
                    // Materials follow textures with key 50; items go out in list order.
                    stream.WriteByte(50);
                    using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        MaterialDesc.Serialize(ms, item);
                        uint size = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, size);
                        ms.WriteTo(stream);
                    }
                }
            }
            
            if(instance.meshes != null)
            {
                foreach(var item in instance.meshes)
                {
                    // Meshes use key 58.
                    stream.WriteByte(58);
                    using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        MeshDesc.Serialize(ms, item);
                        uint size = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, size);
                        ms.WriteTo(stream);
                    }
                }
            }
            
            if(instance.object_descs != null)
            {
                foreach(var item in instance.object_descs)
                {
                    // Object descriptions use key 66.
                    stream.WriteByte(66);
                    using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        ObjectDesc.Serialize(ms, item);
                        uint size = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, size);
                        ms.WriteTo(stream);
                    }
                }
            }
            
            if(instance.objects != null)
            {
                foreach(var item in instance.objects)
                {
                    // Mesh objects use key 74.
                    stream.WriteByte(74);
                    using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        MeshObject.Serialize(ms, item);
                        uint size = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, size);
                        ms.WriteTo(stream);
                    }
                }
            }
            
            // A single nested message is written once, only when present, length-prefixed like the
            // list items.
            if(instance.string_dict != null)
            {
                StringDict tmpString_dict = instance.string_dict;
                if (tmpString_dict != null)
                {
                    stream.WriteByte(82);
                    using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        StringDict.Serialize(ms, tmpString_dict);
                        uint size = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, size);
                        ms.WriteTo(stream);
                    }
                }
            }
            
            if(instance.components != null)
            {
                foreach(var item in instance.components)
                {
                    // Components (field 13) are still written whenever the list is not null,
                    // despite the Obsolete mark.
                    stream.WriteByte(106);
                    using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Component.Serialize(ms, item);
                        uint size = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, size);
                        ms.WriteTo(stream);
                    }
                }
            }
            
            if(instance.mesh_blobs != null)
            {
                ObjBlobDef tmpMesh_blobs = instance.mesh_blobs;
                if (tmpMesh_blobs != null)
                {
                    // Blob sections 14 and 15 take the one-byte keys 114 and 122.
                    stream.WriteByte(114);
                    using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        ObjBlobDef.Serialize(ms, tmpMesh_blobs);
                        uint size = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, size);
                        ms.WriteTo(stream);
                    }
                }
            }
            
            if(instance.object_desc_blobs != null)
            {
                ObjBlobDef tmpObject_desc_blobs = instance.object_desc_blobs;
                if (tmpObject_desc_blobs != null)
                {
                    stream.WriteByte(122);
                    using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        ObjBlobDef.Serialize(ms, tmpObject_desc_blobs);
                        uint size = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, size);
                        ms.WriteTo(stream);
                    }
                }
            }
            
            if(instance.object_blobs != null)
            {
                ObjBlobDef tmpObject_blobs = instance.object_blobs;
                if (tmpObject_blobs != null)
                {
                    // Field 16 needs a two-byte varint key: 130 carries the low seven bits (2)
                    // with the continuation bit set, and 1 adds 128, giving 130 = 16 << 3 | 2.
                    stream.WriteByte(130);
                    stream.WriteByte(1);
                    using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        ObjBlobDef.Serialize(ms, tmpObject_blobs);
                        uint size = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, size);
                        ms.WriteTo(stream);
                    }
                }
            }
            
            if(instance.component_blobs != null)
            {
                ObjBlobDef tmpComponent_blobs = instance.component_blobs;
                if (tmpComponent_blobs != null)
                {
                    // Field 17 follows the same pattern: 138 carries 10 with the continuation bit,
                    // and 1 adds 128, giving 138 = 17 << 3 | 2.
                    stream.WriteByte(138);
                    stream.WriteByte(1);
                    using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        ObjBlobDef.Serialize(ms, tmpComponent_blobs);
                        uint size = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, size);
                        ms.WriteTo(stream);
                    }
                }
            }
            
            
        }

        public static byte[] SerializeToBytes(SceneDef instance)
        {
            // The stream is drawn from the shared pool, and ToArray copies the finished message
            // out before disposal returns the stream.
            using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        #endregion

    }

}
