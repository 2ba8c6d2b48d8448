/*
 * Writes a binary scene file in two phases. Opening the file writes the header at once. Each scene
 * object is then saved either as bytes in the stream or by adding its description to an in-memory
 * SceneDef, and per-type counts and byte lengths are recorded. Closing appends meshes, object
 * descriptions, objects and components as length-prefixed blobs, then a second header, a
 * type-version table and the serialized SceneDef, and finally the 8-byte position of that second
 * header as the file's last bytes. Saver is the public entry point, and ThreadSaver does the work
 * under one lock shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using vim.Vimexp2;
using amazon.lib;
using Stopwatch = System.Diagnostics.Stopwatch;
using amazon;
using vimexp;
using ralveto;
using System.Runtime.InteropServices;

namespace vim.Vimexp2 {

    /// <summary>
    /// Marks where an object's bytes start, so that its length can be measured after Save.
    /// </summary>
    class Chunk {
        public readonly UInt16 m_vimexp_type;
        public readonly long m_position;

        public Chunk(IVIMEXP_Object obj, BinaryWriter writer) {
            m_vimexp_type = (UInt16)obj.VIMEXP_object_type;
            m_position = writer.BaseStream.Position;
        }
    }

    class TypeStatistic {
        public UInt32 m_count;
        public UInt32 m_length;
    }

    class VIMEXP_File_DESCRIPTOR {
        public SceneDef sceneDef = new SceneDef();
        public readonly Dictionary<int, TypeStatistic> m_statistic = new Dictionary<int,TypeStatistic>();

        /// <summary>
        /// Creates an entry for each numeric type value from HEADER up to the number of enum
        /// members; other types are not counted.
        /// </summary>
        public void InitStatistic() {
            m_statistic.Clear();
            var types_count = Enum.GetValues(typeof(VIMEXP_TYPE)).Length;
            for(var type = VIMEXP_TYPE.HEADER; (UInt16)type < types_count; type = (VIMEXP_TYPE)((UInt16)type + 1)) {
                var ts = new TypeStatistic();
                m_statistic.Add((int)(UInt16)type, ts);
            }
        }

        /// <summary>
        /// Length is measured from the chunk start to the given position, so objects that only add
        /// to SceneDef, such as materials, are counted with 0 bytes.
        /// </summary>
        public void AddChunkInformation(Chunk chunk, long stream_position) {
            TypeStatistic ts;
            if(m_statistic.TryGetValue(chunk.m_vimexp_type, out ts)) {
                ts.m_count += 1;
                ts.m_length += (UInt32)(stream_position - chunk.m_position);
            }
        }

        public void WriteStatistic(long totalbytes) {
            // Also avoids dividing by zero in the percentage; for example, 2 Mb of an 8 Mb file
            // shows as 25 %.
            if(totalbytes == 0)
                return;

            Log.Write("Scene statistic:");

            Log.Write(string.Format("Vimexp total length {0:0.00} Mb\n\n", (double)totalbytes / (1024.0 * 1024.0)));
            Log.Write(string.Format("{0,18} {1,10} {2,16} {3,16}\n", "Type", "Count", "Total length", "% of scene"));

            foreach(var pair in m_statistic) {
                if(pair.Value.m_count != 0)
                    Log.Write(string.Format("{0, 18} {1,10} {2,16:0.00} Mb {3,16:0.00} %",
                        (VIMEXP_TYPE)pair.Key,
                        pair.Value.m_count,
                        (double)pair.Value.m_length / (1024.0 * 1024.0),
                        ((100.0 * pair.Value.m_length) / (double)totalbytes)
                    ));
            }
        }

        public static ushort GetTypeVersion() {
            return (ushort)1;
        }

        /// <summary>
        /// Layout: an int type count, then one (ushort type, ushort version) pair per type, all at
        /// version 1; five types take 4 + 5·4 = 24 bytes.
        /// </summary>
        public void WriteVersionsChunk(BinaryWriter writer) {
            var typeCount = Enum.GetValues(typeof(VIMEXP_TYPE)).Length;
            writer.Write(typeCount);
            for(var type = VIMEXP_TYPE.HEADER; (ushort)type < typeCount; type = (VIMEXP_TYPE)((ushort)type + 1)) {
                ushort version = GetTypeVersion();
                writer.Write((ushort)type);
                writer.Write(version);
            }
        }

        /// <summary>
        /// Each item is written as an int byte length followed by its bytes. The descriptor keeps
        /// the offset, item count and total bytes, with count and length 0 for a null list.
        /// </summary>
        static vimexp.ObjBlobDef WriteBlobs<T>(BinaryWriter writer, List<T> items, Func<T,byte[]> serializeFunc) {
            var blob = new vimexp.ObjBlobDef();
            blob.offset = writer.BaseStream.Position;
            if(items != null) {
                blob.count = items.Count;
                foreach(var item in items) {
                    var itemBytes = serializeFunc(item);
                    writer.Write(itemBytes.Length);
                    writer.Write(itemBytes);
                }
            } else
                blob.count = 0;
            blob.length = writer.BaseStream.Position - blob.offset;
            return blob;
        }

        void WriteBlobs(BinaryWriter writer) {
            sceneDef.mesh_blobs = WriteBlobs(writer, sceneDef.meshes, vimexp.MeshDesc.SerializeToBytes);
            sceneDef.object_desc_blobs = WriteBlobs(writer, sceneDef.object_descs, vimexp.ObjectDesc.SerializeToBytes);
            sceneDef.object_blobs = WriteBlobs(writer, sceneDef.objects, vimexp.MeshObject.SerializeToBytes);
            sceneDef.component_blobs = WriteBlobs(writer, sceneDef.components, vimexp.Component.SerializeToBytes);

            // The items now live in the blobs, so the lists are emptied before SceneDef itself is
            // serialized in Write.
            sceneDef.meshes?.Clear();
            sceneDef.object_descs?.Clear();
            sceneDef.objects?.Clear();
            sceneDef.components?.Clear();
        }

        /// <summary>
        /// Blobs must come first, because WriteBlobs stores their descriptors in sceneDef, which is
        /// serialized after the header and version table.
        /// </summary>
        public void Write(BinaryWriter writer) {
            WriteBlobs(writer);

            var posHeadChunk = writer.BaseStream.Position;
            var headChunk = new VIMEXP_header();
            headChunk.Save(writer, sceneDef);

            this.WriteVersionsChunk(writer);

            var chunkBytes = SceneDef.SerializeToBytes(sceneDef);
            writer.Write(chunkBytes.Length);
            writer.Write(chunkBytes);

            // Trailer: the position of the header written above, stored as a long.
            writer.Write(posHeadChunk); //save pos of first chunk

        }
    }

    class ThreadSaver {
        /// <summary>
        /// Static, so writes and closes are serialized across every ThreadSaver instance.
        /// </summary>
        private static readonly object locker = new object();
        
        private BinaryWriter m_writer = null;
        public readonly string m_path_vimexp;
        VIMEXP_File_DESCRIPTOR file = null;
        public Exception Exception { get; private set; }
        /// <summary>
        /// No byte-order mark; the writer's char output, such as the header signature, is encoded
        /// as UTF-8.
        /// </summary>
        readonly UTF8Encoding EncodingUTF8 = new UTF8Encoding(false);
        public ResultInfo m_result_operation = new ResultInfo(Result.Undefined);

        public ThreadSaver(string path) {
            m_path_vimexp = path;
        }

        /// <summary>
        /// An empty path leaves no writer and the result Undefined. Otherwise any old file is
        /// replaced and the header is written immediately. FileShare.Read lets others read the file
        /// while it is being written.
        /// </summary>
        public void Init() {
            try {
                if(String.IsNullOrEmpty(m_path_vimexp)) {
                    return;
                }
                file = new VIMEXP_File_DESCRIPTOR();
                file.sceneDef = new SceneDef();

                file.InitStatistic();

                if(File.Exists(m_path_vimexp))
                    File.Delete(m_path_vimexp);

                m_writer = new BinaryWriter(File.Open(m_path_vimexp, FileMode.Create, FileAccess.Write, FileShare.Read),
                EncodingUTF8);

                var chunk = new VIMEXP_header();
                WriteSceneObject(chunk);
            } catch(Exception ex) {
                Log.Write(ex.ToString());
                m_result_operation = new ResultInfo(Result.ERROR, null, ex);
                Exception = ex;
                return;
            }
            m_result_operation = ResultInfo.Ok;
        }

        private bool IsSceneEmpty => file.sceneDef.meshes == null || file.sceneDef.meshes.Count == 0;

        /// <summary>
        /// Only a non-empty, uncancelled scene gets its trailer, and its result stays whatever the
        /// last WriteSceneObject left. A cancel sets CANCEL and an empty scene sets Undefined
        /// instead.
        /// </summary>
        public void Close(bool cancel) {
            lock(locker) {
                if(m_writer != null) {
                    try {
                        if(!IsSceneEmpty) {
                            if(!cancel) {
                                //if canceled we will delete the file after
                                file.Write(m_writer);
                                file.WriteStatistic(m_writer.BaseStream.Position);
                                m_writer.Flush();
                            } else {
                                m_result_operation = new ResultInfo(Result.CANCEL);
                            }
                        } else {
                            m_result_operation = new ResultInfo(Result.Undefined);
                        }
                        m_writer.Close();
                        try {
                            // Size logging is best effort; any failure here is ignored.
                            Log.Write("vimexp saved : {0}", (new FileInfo(m_path_vimexp).Length).ToSizeString());
                        } catch {
                        }
                    } catch(Exception ex) {
                        m_result_operation = ralveto.Utils.parseException(ex, "ThreadSaver.Close");
                    } finally {
                        try {
                            m_writer.Close();
                        } catch {
                        }
                        // Whenever the final result doesn't report IsOk, the partly written file
                        // is deleted; the writer is dropped either way, so a second Close does
                        // nothing.
                        if(!m_result_operation.IsOk) {
                            Log.Write("vimexp.close : {0}, file will be deleted.", m_result_operation);
                            ralveto.Utils.TryDeleteFile(m_path_vimexp);
                        }
                        m_writer = null;
                    }
                }
            }
        }
        public void WriteUnits(Units units) {
            file.sceneDef.units = units;
        }

        public void WriteSceneObject(object obj) {
            // A non-null object that doesn't implement IVIMEXP_Object throws here; a null reaches
            // the check below and sets ERROR without writing.
            var vimexp_obj = (IVIMEXP_Object)obj;
            lock(locker) {
                try {
                    if(vimexp_obj == null || m_writer == null) {
                        m_result_operation = new ResultInfo(Result.ERROR, "vimexp_obj == null || m_writer == null");
                        return;
                    }

                    Chunk chunk = new Chunk(vimexp_obj, m_writer);

                    // Position to rewind to when an IOException is retried, so that a half-written
                    // chunk gets overwritten.
                    var posBeforeSave = m_writer.BaseStream.Seek(0, SeekOrigin.Current);
                    for(; ; ) {
                        try {
                            // A false from Save sets ERROR and returns before the chunk is flushed
                            // or counted.
                            if(!vimexp_obj.Save(m_writer, file.sceneDef)) {
                                m_result_operation = new ResultInfo(Result.ERROR, $"Failed to save vimexp_obj");
                                return;
                            }
                        } catch(IOException ex) {
                            // The handler receives the exception message: true rewinds and saves
                            // again, false marks CANCEL and rethrows. With no handler the
                            // exception is rethrown.
                            if(Saver.IOExceptionRetryHandler != null) {
                                if(Saver.IOExceptionRetryHandler(ex.Message)) {
                                    var posNew = m_writer.BaseStream.Seek(posBeforeSave, SeekOrigin.Begin);
                                    if(posNew != posBeforeSave) {
                                        Log.Write($"Failed to seek to prev pos: {posBeforeSave}, res: {posNew}");
                                        throw;
                                    }
                                    continue;//retry save again
                                }
                                m_result_operation = new ResultInfo(Result.CANCEL);
                            }
                            throw;
                        }
                        break;
                    }
                    m_writer.Flush();
                    file.AddChunkInformation(chunk, m_writer.BaseStream.Position);
                } catch(Exception ex) {
                    Log.Write("Error at WriteSceneObject[{1}] : '{0}'", ex.ToString(), vimexp_obj.VIMEXP_object_type);
                    m_result_operation = new ResultInfo(Result.ERROR, null, ex);
                    throw;
                }
            }
            // Reached only after a successful save; every failure path returns or throws first.
            m_result_operation = ResultInfo.Ok;
        }
    }

    public class Saver {
        public const string FileExtension = "vimexp";

        private readonly ThreadSaver m_saver;
        public string FilePath => m_saver.m_path_vimexp;


        /// <summary>
        /// Called with an IOException message during a save; returning true retries that object and
        /// false cancels. Shared by all savers.
        /// </summary>
        public static Func<string,bool> IOExceptionRetryHandler = null;

        public static Saver CreateInDirectory(string directory) {
            // The file name is a fresh 32-hex-digit GUID with the vimexp extension.
            string name = Path.ChangeExtension(System.Guid.NewGuid().ToString("N"), FileExtension);
            return new Saver(Path.Combine(directory, name));
        }

        /// <summary>
        /// Opens the file and writes the header immediately; a failure is kept as the result and
        /// shows up on the first write or on Close.
        /// </summary>
        public Saver(string vimexp) {
            m_saver = new ThreadSaver(vimexp);
            m_saver.Init();
        }

        public bool WriteSceneObjectInMainThread(IVIMEXP_Object vimexp_obj) {
            m_saver.WriteSceneObject(vimexp_obj);
            return m_saver.m_result_operation.IsOk;
        }

        /// <summary>
        /// Units are kept in SceneDef and written only at Close, so they must be set before
        /// closing.
        /// </summary>
        public void WriteUnits(Units units) {
            m_saver.WriteUnits(units);
        }

        public ResultInfo Close(bool cancel = false) {
            using(new ralveto.Utils.LogStopwatch($"Saver.Close"))
            {
                Log.FlushRepeats("pos.data_authoring_tool_id : {0}");

                m_saver.Close(cancel);
            }
            return m_saver.m_result_operation;
        }
    }

}
