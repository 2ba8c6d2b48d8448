/*
 * Describes one mesh and reads and writes it in the protocol buffers format. A mesh has a Guid id,
 * a list of surface definitions, an optional storage block, a topology, a source file name, a part
 * index, a point-cloud source, a starting material index and a list of cylindric surfaces. Reading
 * uses three loops that end at end of stream, at a varint length prefix, or at a length the caller
 * gives, and tags they don't know are skipped. Nested SurfaceDef, StorageDef and CylindricSurface
 * messages go to their own DeserializeLengthDelimited, which reads the prefix that Serialize
 * writes for each one. The two nested enums give several names to one number, and only the number
 * travels on the wire.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace vimexp
{

    public class MeshDesc
    {
        /// <summary>
        /// Repeated field 2. The readers append to it, so deserializing into a reused instance adds
        /// to whatever the list already holds.
        /// </summary>
        public System.Collections.Generic.List<SurfaceDef> surfaces { get; set; }

        /// <summary>
        /// Optional field 3. It stays null when absent, and Serialize leaves it out when it is
        /// null.
        /// </summary>
        public vimexp.StorageDef storage { get; set; }

        /// <summary>
        /// Sent as a varint. The cast on read keeps a number even when no enum member has it.
        /// </summary>
        public vimexp.MeshDesc.TopologyType topology { get; set; }

        public string sourceFile { get; set; }

        /// <summary>
        /// Written as (ulong) and read back with an (int) cast, so a negative value survives. For
        /// example, -1 goes out as 0xFFFFFFFFFFFFFFFF in a 10-byte varint, and the cast turns it
        /// back into -1.
        /// </summary>
        public int partIndex { get; set; }

        public vimexp.MeshDesc.PointCloudSource pointCloudSource { get; set; }

        public int start_material_index { get; set; }

        /// <summary>
        /// Members 0 to 4 are the distinct topologies, and every later name is an alias of one of
        /// them. Comparisons and switch statements therefore see only those values, and turning a
        /// value into text may yield any of its names.
        /// </summary>
        public enum TopologyType
        {

            Triangles = 0,

            Points = 1,

            Quads = 2,

            Lines = 3,

            LineStrip = 4,

            /// <summary>
            /// 5 is one past LineStrip, which equals the number of distinct topologies; it is not
            /// an alias.
            /// </summary>
            NumTopos = 5,

            // Names vMesh/MeshData use for the line topologies.
            LineList = Lines,

            LineStrips = LineStrip,

            // Names the importers use (008 TriangleList/Line, 006 triangles/lines/PointList, 031 TRIANGLES/LINES/POINTS).
            TriangleList = Triangles, triangles = Triangles, TRIANGLES = Triangles,
            Line = Lines, lines = Lines, LINES = Lines,
            PointList = Points, POINTS = Points,
            // 024 (Navisworks) names.
            Faces = Triangles, LinesLines = Lines, Point = Points, LINE_STRIP = LineStrip,
            // 011/041 (AutoCAD, Advance Steel) names.
            tris = Triangles, points = Points, Tris = Triangles, TT_Triangle = Triangles, Polygon = Triangles, TriWiredLines = Lines,
            // 007 (MicroStation) names.
            PointCloud = Points,
            // Revit plug-in (037) names.
            point = Points, kLine = Lines, kSplines = LineStrip, LINESTRIP = LineStrip,
        }

        /// <summary>
        /// Set back to Recap (0) on every read, so a message without field 7 yields Recap. Regular
        /// and Self carry that same number.
        /// </summary>
        public enum PointCloudSource
        {

            Recap = 0,

            Faro = 1,

            Las = 2,

            // The AutoCAD plug-in's (011) names for AutoCAD's own point clouds (ReCap files).
            Regular = Recap, Self = Recap,
        }

        /// <summary>
        /// Repeated field 9, appended to on read in the same way as surfaces.
        /// </summary>
        public System.Collections.Generic.List<CylindricSurface> cylindricSurfaces { get; set; }

        /// <summary>
        /// A public field so that the readers can fill it by ref.
        /// </summary>
        public Guid id;

        /// <summary>
        /// Holds one constant as an enum member; cast it to int to use 64000 as a number.
        /// </summary>
        public enum Settings
        {

            MaxPoints = 64000,
        }

        /// <summary>
        /// Reads until end of stream, so the stream must contain only this message.
        /// </summary>
        public static MeshDesc Deserialize(global::System.IO.Stream stream)
        {
            MeshDesc instance = new MeshDesc();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads the varint length prefix first, the form a parent message uses for an embedded
        /// MeshDesc.
        /// </summary>
        public static MeshDesc DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            MeshDesc instance = new MeshDesc();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MeshDesc DeserializeLength(global::System.IO.Stream stream, int length)
        {
            MeshDesc instance = new MeshDesc();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MeshDesc Deserialize(byte[] buffer)
        {
            MeshDesc instance = new MeshDesc();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MeshDesc Deserialize(byte[] buffer, MeshDesc instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MeshDesc Deserialize(global::System.IO.Stream stream, MeshDesc instance)
        {
            // The lists are created only when null and are never cleared, so reading into a reused
            // instance appends to them. Topology and pointCloudSource are reset to their 0
            // defaults, but storage, sourceFile, partIndex, start_material_index and id keep
            // earlier values when their tags are missing.
            if (instance.surfaces == null)
                instance.surfaces = new System.Collections.Generic.List<SurfaceDef>();
            instance.topology = TopologyType.Triangles;
            instance.pointCloudSource = PointCloudSource.Recap;
            if (instance.cylindricSurfaces == null)
                instance.cylindricSurfaces = new System.Collections.Generic.List<CylindricSurface>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        Guid.DeserializeLengthDelimited(stream, ref instance.id);
                        
                        continue;
                    case 18:
                        // 18 = field 2, wire type 2. Each occurrence is one SurfaceDef with its
                        // own length prefix, appended in stream order.
                        instance.surfaces.Add(vimexp.SurfaceDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        // 26 = field 3. When storage already exists, a later occurrence is read
                        // into that same StorageDef object rather than into a new one.
                        if (instance.storage == null)
                            instance.storage = vimexp.StorageDef.DeserializeLengthDelimited(stream);
                        else
                            vimexp.StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                        continue;
                    case 32:
                        // 32 = field 4, wire type 0 (varint). Tags 48, 56 and 64 below are fields
                        // 6, 7 and 8, read the same way.
                        instance.topology = (vimexp.MeshDesc.TopologyType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 42:
                        // 42 = field 5, wire type 2: a length-prefixed string.
                        instance.sourceFile = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 48:
                        instance.partIndex = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.pointCloudSource = (vimexp.MeshDesc.PointCloudSource) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 64:
                        instance.start_material_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 74:
                        // 74 = field 9, wire type 2: one CylindricSurface per occurrence.
                        instance.cylindricSurfaces.Add(vimexp.CylindricSurface.DeserializeLengthDelimited(stream));
                        continue;
                }

                // Tags not handled above, including those of field numbers over 15, are decoded by
                // ReadKey and then skipped.
                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }

            return instance;
        }

        public static MeshDesc DeserializeLengthDelimited(global::System.IO.Stream stream, MeshDesc instance)
        {
            if (instance.surfaces == null)
                instance.surfaces = new System.Collections.Generic.List<SurfaceDef>();
            instance.topology = TopologyType.Triangles;
            instance.pointCloudSource = PointCloudSource.Recap;
            if (instance.cylindricSurfaces == null)
                instance.cylindricSurfaces = new System.Collections.Generic.List<CylindricSurface>();
            // Example: a prefix of 40 read when Position then stands at 2 gives limit 42. The
            // nested readers advance Position, and ending beyond 42 throws.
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
                // The stream ended inside the declared length, so the message is cut short.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        Guid.DeserializeLengthDelimited(stream, ref instance.id);
                        
                        continue;
                    case 18:
                        instance.surfaces.Add(vimexp.SurfaceDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        if (instance.storage == null)
                            instance.storage = vimexp.StorageDef.DeserializeLengthDelimited(stream);
                        else
                            vimexp.StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                        continue;
                    case 32:
                        instance.topology = (vimexp.MeshDesc.TopologyType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 42:
                        instance.sourceFile = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 48:
                        instance.partIndex = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.pointCloudSource = (vimexp.MeshDesc.PointCloudSource) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 64:
                        instance.start_material_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 74:
                        instance.cylindricSurfaces.Add(vimexp.CylindricSurface.DeserializeLengthDelimited(stream));
                        continue;
                }

                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }

            return instance;
        }

        public static MeshDesc DeserializeLength(global::System.IO.Stream stream, int length, MeshDesc instance)
        {
            if (instance.surfaces == null)
                instance.surfaces = new System.Collections.Generic.List<SurfaceDef>();
            instance.topology = TopologyType.Triangles;
            instance.pointCloudSource = PointCloudSource.Recap;
            if (instance.cylindricSurfaces == null)
                instance.cylindricSurfaces = new System.Collections.Generic.List<CylindricSurface>();
            // The length comes from the caller instead of a prefix, and the stream must support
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
                        instance.surfaces.Add(vimexp.SurfaceDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        if (instance.storage == null)
                            instance.storage = vimexp.StorageDef.DeserializeLengthDelimited(stream);
                        else
                            vimexp.StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                        continue;
                    case 32:
                        instance.topology = (vimexp.MeshDesc.TopologyType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 42:
                        instance.sourceFile = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 48:
                        instance.partIndex = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.pointCloudSource = (vimexp.MeshDesc.PointCloudSource) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 64:
                        instance.start_material_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 74:
                        instance.cylindricSurfaces.Add(vimexp.CylindricSurface.DeserializeLengthDelimited(stream));
                        continue;
                }

                var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }

            return instance;
        }

        public static void Serialize(global::System.IO.Stream stream, MeshDesc instance)
        {
            
            // Field 1 is always written. The Guid goes to a pooled stream first so that its byte
            // count can be written ahead of it.
            stream.WriteByte(0x0a);
            using(var msId = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Guid.Serialize(msId, instance.id);
                var lId = (uint) msId.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lId);
                msId.WriteTo(stream);
            }
            // A null or empty list writes nothing. Each element becomes its own 0x12 entry in list
            // order, which the reader rebuilds by appending.
            if (instance.surfaces != null)
            {
                foreach (var element in instance.surfaces)
                {
                    stream.WriteByte(0x12);
                    // Each element is serialized on its own into scratch memory so that its exact
                    // length is known before anything is written.
                    using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vimexp.SurfaceDef.Serialize(ms, element);
                        var msLength = ms.Length;
                        // This is the length prefix that SurfaceDef.DeserializeLengthDelimited
                        // reads back on the other side.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint) msLength);
                        ms.WriteTo(stream);
                    }
                }
            }

            // A null storage writes nothing and reads back as null.
            if (instance.storage != null)
            {
                stream.WriteByte(0x1a);
                using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    vimexp.StorageDef.Serialize(ms, instance.storage);
                    var msLength = ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint) msLength);
                    ms.WriteTo(stream);
                }
            }

            // The enums and ints are written even at their default values, so a reader always sees
            // tags 32, 48, 56 and 64.
            stream.WriteByte(0x20);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.topology);
            // A null sourceFile is left out and reads back as null.
            if (instance.sourceFile != null)
            {
                stream.WriteByte(0x2a);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.sourceFile);
            }
            
            stream.WriteByte(0x30);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.partIndex);
            
            stream.WriteByte(0x38);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.pointCloudSource);
            
            stream.WriteByte(0x40);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.start_material_index);
            // Uses the same per-element framing as surfaces, with tag 0x4a for field 9, and is the
            // last field written.
            if (instance.cylindricSurfaces != null)
            {
                foreach (var element in instance.cylindricSurfaces)
                {
                    stream.WriteByte(0x4a);
                    using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vimexp.CylindricSurface.Serialize(ms, element);
                        var msLength = ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint) msLength);
                        ms.WriteTo(stream);
                    }
                }
            }

        }

        /// <summary>
        /// Pairs with Deserialize(byte[]), since the result carries no outer length prefix.
        /// </summary>
        public static byte[] SerializeToBytes(MeshDesc instance)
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
