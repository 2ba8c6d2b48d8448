/*
 * Reads a .glb or .gltf file and drives its import into a project. Start parses the JSON root, and
 * for GLB also keeps the BIN chunk. Execute opens the project, builds the scene from the root,
 * exports it and adds a home viewpoint. Close finishes the scene and the project and returns the
 * combined result, so the calls must come in that order. The static members hold the export
 * arguments, file type, binary buffer and current scene that Mesh and Scene read, and every Parser
 * in the process shares them.
 */
using System;
using System.IO;
using System.Text;

using vim;
using vimexp;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ImportGLTF
{
    internal class Parser
    {
        private string m_path;
        private vimexp.Project project;
        private ralveto.ProgressAsyncInterface exportProgress;

        /// <summary>
        /// The arguments go into the static export_args, so creating a Parser replaces them for
        /// every reader of that property.
        /// </summary>
        public Parser(string path, ralveto.ProgressAsyncInterface progress, vim.ExportArgs _export_args)
        {
            m_path = path;
            export_args = _export_args;
            exportProgress = progress;
        }
        /// <summary>
        /// Mesh.OpenStream decodes a buffer uri as base64 only when it begins with this prefix.
        /// </summary>
        public const string base64string = "data:application/octet-stream;base64,";
        public const string base64JpgString = "data:image/jpeg;base64,";
        public const string base64PngString = "data:image/png;base64,";


        public static vim.ExportArgs export_args { get; private set; }
        public static ChunkType fileType { get; private set; }
        /// <summary>
        /// Holds the BIN chunk for GLB files; for .gltf files, Mesh.OpenStream overwrites it with
        /// each decoded base64 buffer.
        /// </summary>
        public static byte[]? binaryBuffer = null;
        /// <summary>
        /// Set in Init; while the scene exports, Mesh reads its buffers, views, accessors and
        /// texture flag from here.
        /// </summary>
        public static Scene CurrentScenePart { get; private set; }



        /// <summary>
        /// Returns the parsed JSON root, or logs and returns null when the file is missing, the GLB
        /// magic does not match, no JSON chunk is found, or any exception is thrown. The .glb check
        /// ignores case.
        /// </summary>
        public JObject Start()
        {
            try
            {
                if (!File.Exists(m_path))
                {
                    amazon.lib.Log.Write("File '" + m_path + "' not found");
                    return null;
                }

                JObject root = null;
                amazon.lib.Log.Write("Parsing the file " + m_path);
                if (Path.GetExtension(m_path).ToLower() == ".glb")
                {
                    fileType = ChunkType.GLB;
                    using (FileStream stream = File.OpenRead(m_path))
                    using (BinaryReader binReader = new BinaryReader(stream))
                    {
                        //magic
                        if (binReader.ReadUInt32() != (uint)ChunkType.MAGIC)
                        {
                            amazon.lib.Log.Write("Unknown file type: '" + m_path + "'");
                            return null;
                        }
                        //version
                        binReader.ReadUInt32();
                        //file length
                        var length = binReader.ReadUInt32() - 12;

                        // length starts as the file size minus the 12-byte header, and each chunk
                        // uses its data plus an 8-byte chunk header. In a 1000-byte file with a
                        // 300-byte JSON chunk first, 988 - 308 = 680 bytes remain for the next
                        // chunk.
                        while (length > 0)
                        {
                            //chunkLength
                            uint chunkLength = binReader.ReadUInt32();
                            //chunkType
                            uint chunkType = binReader.ReadUInt32();
                            length -= chunkLength + 8;

                            if (chunkType == (uint)ChunkType.BIN)
                                binaryBuffer = binReader.ReadBytes((int)chunkLength);
                            else if (chunkType == (uint)ChunkType.JSON)
                            {
                                var buffer = binReader.ReadBytes((int)chunkLength);
                                root = JObject.Parse(Encoding.Default.GetString(buffer));
                            }
                        }
                    }
                }
                else
                {
                    // Any extension other than .glb is read as plain JSON text.
                    fileType = ChunkType.GLTF;
                    using StreamReader re = new StreamReader(new FileStream(m_path, FileMode.Open));
                    String jsonString = re.ReadToEnd();
                    root = JObject.Parse(jsonString);
                }

                // A GLB file without a JSON chunk arrives here with root still null.
                if (root is null)
                {
                    amazon.lib.Log.Write("GLTF Json part in file '" + m_path + "' not found");
                    return null;
                }
                return root;

            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write($"During parsing the file exception occurred: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Exceptions from Init, the export or the viewpoint step are logged and swallowed, so
        /// DoExport still calls Close on whatever state was reached.
        /// </summary>
        public void Execute(JObject jObject)
        {
            try
            {
                Init(jObject);
                CurrentScenePart?.Export(exportProgress);

                CreateViewPoint();
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteException(nameof(Execute), ex);
            }
        }

        /// <summary>
        /// Builds a camera framing the scene's bounding box. Only when the project has no home
        /// viewpoint does it bind the camera and make it home. The sheet exporter is assigned to
        /// the project either way, and stays empty when a home viewpoint already exists.
        /// </summary>
        public void CreateViewPoint()
        {
            SViewPoint5Import item = new SViewPoint5Import
            {
                guid = "home view point",
                name = "current view",
                camera = vimexp.Utils.CameraTransformFromSceneBox(CurrentScenePart.bbox, CurrentScenePart.UnitInfo.Scale),
                owningSourceId = CurrentScenePart.DisplayName
            };
            VSHEETS settings = new VSHEETS(project);
            if (!project.HasHomeViewpoint)
            {
                item.SetBindingData(CurrentScenePart.BindData);
                settings.Viewpoints5.homeGuid = item.guid;
                settings.Add(item);
            }
            this.project.planesExp = settings;
        }

        /// <summary>
        /// Reads the asset block and the scene chosen by the top-level "scene" index, opens the
        /// project with a GLTF entity exporter, and creates the scene part under an identity
        /// transform, with an id derived from the file name alone.
        /// </summary>
        private void Init(JObject jObject)
        {
            var serializer = JsonSerializer.Create();
            jAsset jasset = jObject["asset"].ToObject<jAsset>();
            // A file with no "scene" key yields a null token, so this call throws and Execute
            // catches the exception.
            int scenenum = jObject["scene"].ToObject<int>();
            jScene jscene = jObject["scenes"].ToObject<jScene[]>()[scenenum];

            var box = vim.Transform_d.CreateIdentity();
            Project.ExportContext exportContext = new Project.ExportContext()
            {
                AuthoringToolName = "GLTF Import",
                CadModelFilePath = m_path,
                CadModelName = Path.GetFileName(m_path),
                ExportArgs = export_args
            };
            project = Project.OpenProject(exportContext, storage => GLTFEntityExport.Create(storage));
            string authoringToolHash = vim.Hash.Long(exportContext.CadModelName).ToString();
            var infoExporter = GLTFEntityExport.CreateModelAttributesExporter(exportContext.CadModelFilePath, export_args.export_params, jasset);
            // The parent comes from the previous CurrentScenePart, if any, before that scene is
            // replaced here.
            CurrentScenePart = new Scene
            (
                sc: project.CreateScenePart
                (
                    sceneId: authoringToolHash,
                    modelSourcePath: exportContext.CadModelFilePath,
                    parent: CurrentScenePart?.Node,
                    transform: box,
                    displayName: exportContext.CadModelName,
                    modelTag: null,
                    modelAttsExporter: infoExporter
                ),
                _jscene: jscene, 
                jObject
            );
            project.nodesEntities.DoneEntity();
        }

        /// <summary>
        /// Closes the scene and then the project and merges their results. The result is NoData
        /// when no scene exists, Ok when the scene's Close(bool) succeeds, FatalError when it
        /// reports failure, and UnexpectedError with the message when it throws. A failing
        /// project.Close replaces only an Ok result. A cancel request chooses the timer label and
        /// is passed on to the scene's Close.
        /// </summary>
        public amazon.lib.ResultInfo Close()
        {
            bool isCanceled = exportProgress.isCancelRequest();
            using (new ralveto.Utils.LogStopwatch(isCanceled ? "Project.Cleanup" : "Project.Close"))
            {
                amazon.lib.ResultInfo result = new amazon.lib.ResultInfo(amazon.lib.Result.NoData);
                if (CurrentScenePart == null)
                {
                    return result;
                }
                result = new amazon.lib.ResultInfo(amazon.lib.Result.Ok);
                // The parameterless Close rescales the bounding box and Done releases the entity
                // exporter; both run before Close(isCanceled) produces the result.
                CurrentScenePart.Close();
                CurrentScenePart.Done();
                try
                {
                    if (CurrentScenePart.Close(isCanceled).IsOk)
                    {
                        result = amazon.lib.ResultInfo.Ok;
                    }
                    else
                    {
                        result = new amazon.lib.ResultInfo(amazon.lib.Result.FatalError);
                    }
                }
                catch (Exception ex)
                {
                    result = new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, ex.Message);
                    isCanceled = true;
                }
                var result2 = project.Close();
                if (result.IsOk && !result2.IsOk)
                {
                    result = result2;
                }

                return result;
            }
        }
    }
}
