/*
 * Converts all primitives of one glTF mesh into a single vMesh by reading indices, optional
 * texture coordinates and positions from the scene's buffers. The constructor reads its state from
 * Parser.CurrentScenePart and from Parser's file type and binary buffer, so the scene must have
 * loaded its buffers, views and accessors first. Each primitive appends triangles to the shared
 * Indexes list, adds one surface record naming its face range, and adds one material entry for
 * that surface. StoreMaterials later registers those materials and a linker with the scene and
 * returns the linker id.
 */
using System;
using System.IO;
using System.Collections.Generic;
using vim;
using vimexp;
using vim.Vimexp2;

namespace ImportGLTF
{
    public class Mesh : vim.Vimexp2.vMesh
    {
        /// <summary>
        /// The whole mesh is built here. A failure partway is caught below and logged, so the
        /// caller still gets a mesh holding whatever primitives were read before the error.
        /// </summary>
        public Mesh(jMesh jmesh, List<Material> materials, double maxFarSceneDistSq)
        {
            try
            {
                hasTexture = Parser.CurrentScenePart.hasTexture;
                jBuffer[] jbuffers = Parser.CurrentScenePart.jbuffers;
                JBufferView[] bufferViews = Parser.CurrentScenePart.bufferViews;
                jAccessor[] accessors = Parser.CurrentScenePart.accessors;

                foreach (var jprimitive in jmesh.primitives)
                {
                    // from_index is the triangle count so far: with 12 indices already stored,
                    // this primitive's faces start at 4.
                    var from_index = Indexes.Count/3;
                    // A primitive without attributes adds nothing, neither a surface nor a
                    // material.
                    if (jprimitive.attributes != null)
                    {
                        // The index, UV and position accessors are all read through the buffer of
                        // the index accessor's view (the position accessor's when the primitive
                        // has no indices), so a primitive whose attributes sit in another buffer
                        // is read from the wrong data.
                        JBufferView bufferView = bufferViews[accessors[jprimitive.indices ?? jprimitive.attributes.POSITION].bufferView];
                        jBuffer jbuffer = jbuffers[bufferView.buffer];
                        // Each reader below disposes its BinaryReader, which closes the stream
                        // too, so the buffer is reopened before every read.
                        Stream fs = OpenStream(jbuffer);
                        // Indices must be read first. GetTextureCoordinates and GetPoints expand
                        // vertices through row_indexes, which this call fills when textures are
                        // on. A primitive without indices draws its positions in order.
                        GetIndices(fs, bufferViews, accessors[jprimitive.indices ?? jprimitive.attributes.POSITION], jprimitive.indices.HasValue);
                        if (hasTexture)
                        {
                            fs = OpenStream(jbuffer);
                            GetTextureCoordinates(fs, bufferViews, accessors[jprimitive.attributes.TEXCOORD_0]);
                        }
                        fs = OpenStream(jbuffer);
                        GetPoints(fs, bufferViews, accessors[jprimitive.attributes.POSITION]);

                        // With no glTF materials, or none on the primitive, a default material
                        // keeps one material per surface.
                        if (materials.Count == 0 || jprimitive.material == null)
                            _skinMaterials.Add(new Material());
                        else
                            _skinMaterials.Add(materials[jprimitive.material.Value]);

                        // The surface covers only the triangles this primitive added: with
                        // from_index 4 and 30 indices now stored, face_count is 10 - 4 = 6.
                        vimexp.SurfaceDef surfaceDef = new vimexp.SurfaceDef();
                        surfaceDef.first_face = from_index;
                        surfaceDef.face_count = (Indexes.Count / 3) - from_index;
                        data.surfaces.Add(surfaceDef);

                        // row_indexes holds only this primitive's expanded index list; clearing it
                        // keeps the next primitive from walking stale entries.
                        row_indexes.Clear();
                    }
                }

                // Runs once after all primitives are combined, and the Guid is then computed from
                // the finished data.
                CheckFarMesh(maxFarSceneDistSq);
                CalculateGuid(0);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the caller cannot tell a partly built
                // mesh from a complete one.
                amazon.lib.Log.Write("During a mesh creating exceptionn occurred: {0}, ", ex.ToString());
            }
        }

        /// <summary>
        /// Registers each surface material with the scene, then a linker listing them in surface
        /// order, and returns the id the scene gives the linker. The list is cleared afterwards, so
        /// a second call registers a linker with no materials.
        /// </summary>
        public int StoreMaterials()
        {
            var skin = new vim.Vimexp2.vMaterialLinker();
            foreach (Material m in _skinMaterials)
                Parser.CurrentScenePart.Add(m);
            skin.SetMaterials<Material>(_skinMaterials);
            var res = Parser.CurrentScenePart.Add(skin);
            _skinMaterials.Clear();

            return res;
        }

        /// <summary>
        /// For .gltf files, a buffer uri that starts with the octet-stream data prefix is decoded
        /// from base64; any other uri is opened as a file inside the model folder. For GLB files,
        /// every buffer reads the single BIN chunk that Parser.Start already loaded.
        /// </summary>
        private Stream OpenStream(jBuffer jbuffer)
        {
            if (Parser.fileType == ChunkType.GLTF)
            {
                if (jbuffer.uri.StartsWith(Parser.base64string))
                {
                    // The decoded bytes replace the shared Parser.binaryBuffer, and each call
                    // decodes the uri again rather than reusing the earlier result.
                    Parser.binaryBuffer = Convert.FromBase64String(jbuffer.uri.Substring(Parser.base64string.Length));
                    return new MemoryStream(Parser.binaryBuffer);
                }
                else
                    return File.OpenRead(ResolveBufferPath(jbuffer.uri));
            }
            return new MemoryStream(Parser.binaryBuffer);
        }

        /// <summary>
        /// Resolves a relative uri against the folder of Program.m_path and throws for any result
        /// outside it. For a model at models/a.gltf, the uri "../x.bin" resolves to the parent of
        /// models, fails the prefix test and throws. A bare file name has an empty folder, which
        /// falls back to the current directory.
        /// </summary>
        private static string ResolveBufferPath(string uri)
        {
            string modelDir = Path.GetDirectoryName(Program.m_path);
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(modelDir) ? "." : modelDir);
            // The trailing separator makes the prefix test match whole folder names, so a sibling
            // folder such as models2 does not pass as models.
            string basePrefix = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, uri));
            // The comparison ignores case, and the exception escapes to the catch in the Mesh
            // constructor.
            if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Buffer '" + uri + "' is outside of the model folder");
            return fullPath;
        }

        /// <summary>
        /// Reads accessor.count UV pairs, then emits one pair for each entry of row_indexes,
        /// subtracting offset (the vertices already in the mesh) to get the primitive-local index.
        /// With offset 100, row index 103 picks UV 3. Any component type other than FLOAT is read
        /// as an 8-byte double.
        /// </summary>
        private void GetTextureCoordinates(Stream fs, JBufferView[] bufferViews, jAccessor accessor)
        {
            int offset = Positions.Count;
            var bView = bufferViews[accessor.bufferView];
            fs.Seek((long)accessor.byteOffset + bView.byteOffset, SeekOrigin.Begin);
            var texCoord = new List<Vector2>();
            using (var binReader = new BinaryReader(fs))
            {
                for (uint i = 0; i < accessor.count; i++)
                {
                    var tu = (accessor.componentType == ComponentType.FLOAT) ? binReader.ReadSingle() : (float)(binReader.ReadDouble());
                    var tv = (accessor.componentType == ComponentType.FLOAT) ? binReader.ReadSingle() : (float)(binReader.ReadDouble());
                    texCoord.Add(new Vector2() { x = tu, y = tv });
                    //skip interleaved data that follows each UV in the buffer view
                    int uvSize = (accessor.componentType == ComponentType.FLOAT) ? 8 : 16;
                    // A stride of 0, or one no larger than the element, means tightly packed data
                    // and nothing is skipped; float UVs with stride 20 skip 12 bytes.
                    if (bView.byteStride > uvSize)
                        binReader.ReadBytes((int)bView.byteStride - uvSize);
                }
                foreach(uint n_index in row_indexes)
                {
                    int index = (int)n_index;
                    UV0.Add(texCoord[index-offset].x);
                    UV0.Add(-texCoord[index-offset].y); //inverse Y axis
                }
            }

        }

        private void GetNormals(Stream fs, JBufferView bView, jAccessor accessor)
        {
            fs.Seek((long)accessor.byteOffset + bView.byteOffset, SeekOrigin.Begin);
            using (BinaryReader binReader = new BinaryReader(fs))
            {
                //JBufferView.Target == BufferTarget.ARRAY_BUFFER - vertex attributes.
                //There is categori of attribute - normals.

                if (bView.target == BufferTarget.ARRAY_BUFFER)
                {
                    for (uint i = 0; i < accessor.count; i++)
                    {
                            var nx = (accessor.componentType == ComponentType.FLOAT) ? binReader.ReadSingle() : (float)(binReader.ReadDouble());
                            var ny = (accessor.componentType == ComponentType.FLOAT) ? binReader.ReadSingle() : (float)(binReader.ReadDouble());
                            var nz = (accessor.componentType == ComponentType.FLOAT) ? binReader.ReadSingle() : (float)(binReader.ReadDouble());
                    }
                }
            }
        }

        /// <summary>
        /// Must run after GetIndices, and after GetTextureCoordinates when textured, because the
        /// textured path walks row_indexes. With textures, a vertex is written for each index so
        /// every triangle corner gets its own position to match its UV, and Indexes just counts up.
        /// Two textured triangles sharing an edge give 6 positions and indices 0 to 5. Without
        /// textures, positions are appended once and the indices that GetIndices stored apply to
        /// them.
        /// </summary>
        private void GetPoints(Stream fs, JBufferView[] bufferViews, jAccessor accessor)
        {
            int offset = Positions.Count;
            var bView = bufferViews[accessor.bufferView];
            fs.Seek((long)accessor.byteOffset + bView.byteOffset, SeekOrigin.Begin);

            using (BinaryReader binReader = new BinaryReader(fs))
            {
                if(hasTexture)
                {
                    var points = new List<vim.Vector3d>();
                    for (uint i = 0; i < accessor.count; i++)
                    {
                        double x = (accessor.componentType == ComponentType.FLOAT) ? binReader.ReadSingle() : binReader.ReadDouble();
                        double y = (accessor.componentType == ComponentType.FLOAT) ? binReader.ReadSingle() : binReader.ReadDouble();
                        double z = (accessor.componentType == ComponentType.FLOAT) ? binReader.ReadSingle() : binReader.ReadDouble();
                        points.Add(new vim.Vector3d(x, -z, y)); // transpose and invert z-coord
                        //skip other evaluations for vertex coord in [gltf 2.0] specification
                        if (bView.byteStride > 12)
                            binReader.ReadBytes((int)bView.byteStride - 12);
                    }

                    foreach(uint n_index in row_indexes)
                    {
                        int index = (int)n_index;
                        // offset is Positions.Count from before this primitive, so index minus
                        // offset is the primitive-local vertex read above.
                        AddPoint(points[index-offset], true);
                        Indexes.Add((uint)Indexes.Count);
                    }
                    return;

                }
                for (uint i = 0; i < accessor.count; i++)
                {
                    double x = (accessor.componentType == ComponentType.FLOAT) ? binReader.ReadSingle() : binReader.ReadDouble();
                    double y = (accessor.componentType == ComponentType.FLOAT) ? binReader.ReadSingle() : binReader.ReadDouble();
                    double z = (accessor.componentType == ComponentType.FLOAT) ? binReader.ReadSingle() : binReader.ReadDouble();
                    AddPoint(x, -z, y, true); // transpose and invert z-coord
                    //skip other evaluations for vertex coord in [gltf 2.0] specification
                    if (bView.byteStride > 12)
                        binReader.ReadBytes((int)bView.byteStride - 12);
                }
            }
        }

        /// <summary>
        /// Indices are offset by the vertices already in the mesh, so several primitives share one
        /// vertex list. Anything that is not a short or int component is read as one byte. When not
        /// indexed, the accessor is the position accessor and its vertices are taken in order.
        /// </summary>
        private void GetIndices(Stream fs, JBufferView[] bufferViews, jAccessor accessor, bool indexed)
        {
            uint offset = (uint)Positions.Count;
            var bView = bufferViews[accessor.bufferView];
            fs.Seek((long)accessor.byteOffset + bView.byteOffset, SeekOrigin.Begin);
            using var binReader = new BinaryReader(fs);
            // With textures, the indices only drive vertex expansion through row_indexes, and
            // GetPoints writes the real Indexes; without textures they go straight into Indexes.
            List<uint> indexes =  hasTexture ? row_indexes : Indexes;
            for (uint i = 0; i < accessor.count; i++)
            {
                // A primitive without indices gets consecutive values from offset: 3 positions
                // after 6 existing vertices give 6, 7 and 8.
                if (!indexed)
                {
                    indexes.Add(i + offset);
                    continue;
                }
                switch (accessor.componentType)
                {
                    case ComponentType.UNSIGNED_SHORT:  //2 byts
                        indexes.Add((uint)binReader.ReadUInt16() + offset);
                        break;
                    case ComponentType.UNSIGNED_INT:    //4 byts 
                        indexes.Add((uint)binReader.ReadUInt32() + offset);
                        break;
                    default:                                 //1 byte
                        indexes.Add((uint)binReader.ReadByte() + offset);
                        break;
                }
            }
        }
        
        /// <summary>
        /// Holds one material per surface that the constructor adds, in surface order, until
        /// StoreMaterials registers and clears them.
        /// </summary>
        private readonly List<Material> _skinMaterials = new List<Material>();
        /// <summary>
        /// Filled by GetIndices only when hasTexture is set, and cleared after each primitive.
        /// </summary>
        private List<uint> row_indexes = new List<uint>();
        /// <summary>
        /// Copied from the current scene at construction, so every read in this mesh uses the same
        /// textured or untextured layout.
        /// </summary>
        private bool hasTexture = false;
    }
}
