/*
 * Describes one model object and reads and writes it in the protocol buffers format. An object has
 * its own Guid id, the Guid of its mesh, a category from ObjectType and a list of component Guids.
 * The three read loops share one tag dispatch and differ only in whether they stop at end of
 * stream, at a varint length prefix, or at a length the caller gives, and unknown tags are
 * skipped. Serialize writes id, mesh_id and object_type every time, then one length-delimited
 * entry per component Guid. The category enum gives several names to most of its numbers, and only
 * the number is stored.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace vimexp
{

    public class ObjectDesc
    {
        /// <summary>
        /// Reset to TOPOGRAPHY (0) at the start of every read, so a message without tag 24 yields
        /// TOPOGRAPHY.
        /// </summary>
        public vimexp.ObjectDesc.ObjectType object_type { get; set; }

        /// <summary>
        /// Values 0 to 18 are distinct, and every name after GenericMeshOptimized is an alias
        /// sharing one of those numbers, so turning a value into text may give any of its names.
        /// </summary>
        public enum ObjectType
        {

            TOPOGRAPHY = 0,

            WALLS = 1,

            FLOORS = 2,

            CEILINGS = 3,

            ROOFS = 4,

            PADS = 5,

            STAIRS = 6,

            COLUMNS = 7,

            RAILINGS = 8,

            DOORS = 9,

            eWINDOWS = 10,

            FURNITURE = 11,

            PLANTING = 12,

            ENTOURAGE = 13,

            ACCESSORIES = 14,

            ANOTHER = 15,

            LIGHTS = 16,

            // Kinds the SketchUp bridge (038 Mesh5) gives its meshes: a large mesh, or a small generic one.
            Mesh = 17,

            GenericMeshOptimized = 18,
            // Names the Revit plug-in (037 CommonUtils, MeshComponent) uses.
            Other = ANOTHER, kOther = ANOTHER, Topography = TOPOGRAPHY, Wall = WALLS, kWall = WALLS, Slab = FLOORS, Ceiling = CEILINGS,
            Roof = ROOFS, Pad = PADS, Stairs = STAIRS, Column = COLUMNS, Railing = RAILINGS, Door = DOORS, Window = eWINDOWS,
            Furniture = FURNITURE, Planting = PLANTING, Entourage = ENTOURAGE, Accessory = ACCESSORIES,
        }

        /// <summary>
        /// Repeated field 4. The readers create it empty when it is null and only ever append, so a
        /// null list that is written out reads back as an empty list.
        /// </summary>
        public System.Collections.Generic.List<Guid> components;

        /// <summary>
        /// Both Guids are public fields so that the readers can fill them by ref. Neither is reset
        /// before a read, so a reused instance keeps its old ids when their tags are absent.
        /// </summary>
        public Guid id;
        public Guid mesh_id;

        /// <summary>
        /// Reads until end of stream, so the stream must contain only this message.
        /// </summary>
        public static ObjectDesc Deserialize(global::System.IO.Stream stream)
        {
            ObjectDesc instance = new ObjectDesc();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint length prefix first, the form an ObjectDesc takes when it is embedded in
        /// another message.
        /// </summary>
        public static ObjectDesc DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            ObjectDesc instance = new ObjectDesc();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ObjectDesc DeserializeLength(global::System.IO.Stream stream, int length)
        {
            ObjectDesc instance = new ObjectDesc();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ObjectDesc Deserialize(byte[] buffer)
        {
            ObjectDesc instance = new ObjectDesc();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ObjectDesc Deserialize(byte[] buffer, ObjectDesc instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ObjectDesc Deserialize(global::System.IO.Stream stream, ObjectDesc instance)
        {
            // Only object_type is reset here. The components list is reused when it is present, so
            // reading twice into one instance gathers both sets of components.
            instance.object_type = ObjectType.TOPOGRAPHY;
            if (instance.components == null)
                instance.components = new System.Collections.Generic.List<Guid>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        // 10 = field 1, wire type 2: the nested Guid bytes are read in place into
                        // id. Tag 18 below does the same for mesh_id as field 2.
                        Guid.DeserializeLengthDelimited(stream, ref instance.id);
                        
                        continue;
                    case 18:
                        Guid.DeserializeLengthDelimited(stream, ref instance.mesh_id);
                        
                        continue;
                    case 24:
                        // 24 = field 3, wire type 0. The varint is cast straight to ObjectType, so
                        // numbers no member has are kept as they are.
                        instance.object_type = (vimexp.ObjectDesc.ObjectType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        // 34 = field 4, wire type 2. This overload returns a new Guid value, which
                        // is appended in stream order.
                        instance.components.Add(Guid.DeserializeLengthDelimited(stream));
                        continue;
                }

                // Any other tag, including a multi-byte one, is decoded and skipped, and a field
                // number of 0 means the stream is misaligned.
                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }

            return instance;
        }

        public static ObjectDesc DeserializeLengthDelimited(global::System.IO.Stream stream, ObjectDesc instance)
        {
            instance.object_type = ObjectType.TOPOGRAPHY;
            if (instance.components == null)
                instance.components = new System.Collections.Generic.List<Guid>();
            // Example: a prefix of 30 read when Position then stands at 5 gives limit 35. Stopping
            // exactly at 35 ends the message, and passing it throws.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                // Running out of bytes before the limit is reached means the message was cut
                // short.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        Guid.DeserializeLengthDelimited(stream, ref instance.id);
                        
                        continue;
                    case 18:
                        Guid.DeserializeLengthDelimited(stream, ref instance.mesh_id);
                        
                        continue;
                    case 24:
                        instance.object_type = (vimexp.ObjectDesc.ObjectType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        instance.components.Add(Guid.DeserializeLengthDelimited(stream));
                        continue;
                }

                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }

            return instance;
        }

        public static ObjectDesc DeserializeLength(global::System.IO.Stream stream, int length, ObjectDesc instance)
        {
            instance.object_type = ObjectType.TOPOGRAPHY;
            if (instance.components == null)
                instance.components = new System.Collections.Generic.List<Guid>();
            // The caller supplies the byte count instead of a prefix, and the stream must support
            // Position.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        Guid.DeserializeLengthDelimited(stream, ref instance.id);
                        
                        continue;
                    case 18:
                        Guid.DeserializeLengthDelimited(stream, ref instance.mesh_id);
                        
                        continue;
                    case 24:
                        instance.object_type = (vimexp.ObjectDesc.ObjectType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        instance.components.Add(Guid.DeserializeLengthDelimited(stream));
                        continue;
                }

                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }

            return instance;
        }

        public static void Serialize(global::System.IO.Stream stream, ObjectDesc instance)
        {
            
            // id and mesh_id are always written, each through a pooled scratch stream so that its
            // length can be written first.
            stream.WriteByte(0x0a);
            using(var msId = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Guid.Serialize(msId, instance.id);
                var lId = (uint) msId.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lId);
                msId.WriteTo(stream);
            }

            stream.WriteByte(0x12);
            using(var msmesh_id = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Guid.Serialize(msmesh_id, instance.mesh_id);
                var lmesh_id = (uint) msmesh_id.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lmesh_id);
                msmesh_id.WriteTo(stream);
            }

            
            // 0x18 is field 3 as a varint, and it is written even when the value is TOPOGRAPHY
            // (0).
            stream.WriteByte(0x18);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.object_type);
            // Each component gets its own 0x22 tag and length prefix, in list order. A null or
            // empty list writes nothing.
            if (instance.components != null)
            {
                foreach (var element in instance.components)
                {
                    stream.WriteByte(0x22);
                    using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Guid.Serialize(ms, element);
                        var lId = (uint) ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lId);
                        ms.WriteTo(stream);
                    }
                }
            }

        }

        /// <summary>
        /// Returns the bytes with no outer prefix, the inverse of Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(ObjectDesc instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

    }

}

#pragma warning restore CS1591, CS0612, CS3021, IDE1006
