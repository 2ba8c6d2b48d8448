/*
 * Drives an RVM import through a native parser that reports structure as JSON strings and geometry
 * as raw buffers through two callbacks. LoadRVM stores its arguments in static fields, parses the
 * optional attribute file and calls ProcessRVMFile. When that returns 1, it creates a viewpoint
 * and closes the export. Structure events open and close groups, while mesh callbacks either add
 * each part as its own node or merge parts into one mesh that is flushed at the next group
 * boundary. All of this state is static and shared between the callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using amazon.lib;
using System.Security.Cryptography;
using LitJson;

using v = vim.Vimexp2;
using Evvirel;

namespace ImportRVM
{
    public static class RVMLoader
    {
        static Export export;
        static Mesh opened_mesh = null;
        static JsonData file_info;
        static string file_path;
        static AttributesParser _attributesParser;
        static ProgressBar pb;
        static vim.ExportArgs exportArgs;
        /// <summary>
        /// Null when persistent options are absent; only true switches mesh callbacks to one node
        /// per part.
        /// </summary>
        static public bool? bCreateAdditionalGeometryNodes { get; private set; }

        #region MyRegion
        /// <summary>
        /// Callbacks are marshaled as stdcall function pointers, with strings passed as ANSI.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void Notification([MarshalAs(UnmanagedType.LPStr)] string value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void SetupVRMMesh(IntPtr _points, int pointsCount, IntPtr _indexes, int indexesCount, IntPtr _colors, IntPtr _lines, int _linesCount);

        /// <summary>
        /// The file name is marshaled as UTF-16; a return value of 1 is treated as success.
        /// </summary>
        [DllImport("rvmparser.dll", EntryPoint = "ProcessRVMFile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ProcessRVMFile(string filename,
                                               Notification notification,
                                               SetupVRMMesh setupmesh);

        [DllImport("rvmparser.dll", EntryPoint = "OpenStore", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OpenStore(Notification notification);
        #endregion

        /// <summary>
        /// If the parser returns anything other than 1, the result stays Unknown. Exceptions are
        /// logged and converted into a result.
        /// </summary>
        public static ResultInfo LoadRVM(vim.ExportArgs exportargs, string filepath, ProgressBar _pb)
        {
            var ret = new ResultInfo(Result.Unknown);
            // Cleared so that a mesh left from an earlier run is not flushed into this one.
            opened_mesh = null;
            try
            {
                exportArgs = exportargs;
                bCreateAdditionalGeometryNodes = exportargs.export_params.persistent_options?.write_submeshes_as_nodes;
                pb = _pb;
                file_path = filepath;
                _attributesParser = new AttributesParser(filepath);
                if (_attributesParser.IsAttributeFileExist)
                    _attributesParser.Parse();

                int answer = ProcessRVMFile(filepath, GetRVMParserAnswer, SetUpVRM_Mesh);
                if (answer == 1)
                {
                    if (export != null)
                        export.CreateViewPoint();
                    ret = export.Close();
                }
            }
            catch (Exception e)
            {
                Log.WriteError("Import RVM faild: ", e);
                return ret = ResultInfo.FromException(e, "RVM import");
            }

            return ret;
        }

        /// <summary>
        /// Each message is a JSON array whose first element carries one key: FileInfo, beginModel,
        /// beginGroup or EndGroup, and other keys are ignored. FileInfo must arrive before
        /// beginModel, because the Export is built from the stored file_info.
        /// </summary>
        static void GetRVMParserAnswer(string answer)
        {
            if (pb.isCanceled)
                return;

            var json = JsonMapper.ToObject(answer);
            if (!json.IsArray) return;

            JsonData inner;
            var data = json[0];

            if(data.TryGetValue("FileInfo", out inner))
            {
                file_info = inner;
            }
            else if(data.TryGetValue("beginModel", out inner))
            {
                export = new Export(exportArgs, file_path, file_info, inner, pb);
            }
            else if(data.TryGetValue("beginGroup", out inner))
            {
                // The merged mesh is flushed so its geometry belongs to the enclosing group before
                // a new group opens.
                if (opened_mesh != null)
                {
                    Export.CurrentScenePart.AddGeometry(opened_mesh);
                    opened_mesh = null;
                }

                string propoperty;
                Dictionary<string, string> groupProperties = null;
                // Properties from the attribute file are looked up by the group name.
                if (inner.TryGetValue("GroupName", out propoperty))
                    groupProperties = _attributesParser.GetBranchProperties(propoperty);

                String geometry = "";
                bool hasGeometry = false;
                // Only the string "true" marks a group that has geometry, which then becomes an
                // object entity.
                if (data.TryGetValue("Geometry", out geometry) && geometry == "true")
                    hasGeometry = true;

                Export.CurrentScenePart.StartGroup(inner, hasGeometry, groupProperties);
            }
            else if(data.TryGetValue("EndGroup", out inner))
            {
                if (opened_mesh != null)
                {
                    Export.CurrentScenePart.AddGeometry(opened_mesh);
                    opened_mesh = null;
                }
                Export.CurrentScenePart.EndGroup();
            }
        }

        /// <summary>
        /// Counts are element counts, not bytes. Negative counts or null colors drop the call, a
        /// null lines pointer turns lines off, and a null points or indexes pointer leaves a
        /// zero-filled array. Colors are always read as four doubles.
        /// </summary>
        static void SetUpVRM_Mesh(IntPtr _points, int pointsCount, IntPtr _indexes, int indexesCount, IntPtr _colors, IntPtr _lines, int _linesCount)
        {
            if (pb.isCanceled)
                return;

            if (pointsCount < 0 || indexesCount < 0 || _linesCount < 0 || _colors == IntPtr.Zero)
                return;

            if (_linesCount > 0 && _lines == IntPtr.Zero)
                _linesCount = 0;

            double[] points = new double[pointsCount];
            if (_points != IntPtr.Zero)
                Marshal.Copy(_points, points, 0, pointsCount);

            int[] indexes = new int[indexesCount];
            if (_indexes != IntPtr.Zero)
                Marshal.Copy(_indexes, indexes, 0, indexesCount);

            double[] lines = new double[_linesCount];
            if (_linesCount > 0)
                Marshal.Copy(_lines, lines, 0, _linesCount);

            double[] material_colors = new double[4];
            Marshal.Copy(_colors, material_colors, 0, 4);

            // In per-part mode, each callback builds a mesh and adds it at once as its own
            // geometry node.
            if (bCreateAdditionalGeometryNodes.HasValue) {
                if (bCreateAdditionalGeometryNodes.Value) {
                    opened_mesh = new Mesh(points, indexes, material_colors, lines);
                    
                    if (opened_mesh != null) {
                        Export.CurrentScenePart.AddGeometry(opened_mesh);
                        opened_mesh = null;
                    }
                    return;
                }
            }

            
            // Otherwise parts merge into one open mesh until the next group boundary flushes it.
            if (opened_mesh == null)
                opened_mesh = new Mesh(points, indexes, material_colors, lines);
            else
                opened_mesh.AddPartMesh(points, indexes, material_colors, lines);
        }
    }
}
