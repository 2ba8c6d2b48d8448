// Issue 17, job 2 (shared helper): a local project written through 002 (048's OBJ import, then the scene
// processor's output as Ifc/SceneProcessorOutput writes it into the viewer revision), and the open's scene step
// (OpenScene). The whole open flow (ProjectOpener.OpenAsync) stops where LoadedProject.SetLoaded refreshes the issue
// info panel, and the 3D load where SceneBuilder.applyEnvironment places the camera (the start makes no camera rig).
extern alias viewer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Program.Tests.Importers;
using UnityEngine;
using Xunit;

namespace Program.Tests.Viewer
{
    static class ViewerProject
    {
        /// <summary>Opens the project and its scene as OpenLocalProcess does (RevisionControl.OpenProject, the viewer
        /// revision as SelectRevisonAndLock picks it, ProjectOpener.openScene); the scene's result.</summary>
        public static amazon.lib.ResultInfo OpenScene(string path, out ralveto.Project project)
        {
            Consolidated();
            project = amazon.lib.RevisionControl.OpenProject(new ralveto.ProjectReference(path));
            project.Prj4_SelectRevisonById(project.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.Viewer), true);
            return viewer::ProjectOpener.Instance.openScene(project);
        }

        /// <summary>Two objects, Wall (a unit box at the origin) and Slab (one at x = 2), in a new local project.</summary>
        public static ImporterProject Write()
        {
            var file = Path.Combine(Path.GetTempPath(), "viewer_" + Guid.NewGuid().ToString("N") + ".obj");
            try
            {
                var prj = Program.Tests.Ifc.IfcProgramTests.ProjectWithElements(file);
                var projectPath = prj.Project.GetProjectReference().FilePath;
                AddTrees(Path.Combine(Path.GetDirectoryName(projectPath), Path.GetFileNameWithoutExtension(projectPath)));
                // its issue store given the local workflow, as the command line's open does (026 ProjectManager)
                Consolidated();
                var args = new vim.MarkerAPI.OpenProjectArgs { project = prj.Project };
                var res = vim.Marker.api.OpenProject(args);
                if (res.res == amazon.lib.Result.NeedsUpdate)
                    res = vim.Marker.api.UpdateAndOpenProject(new vim.AppOp.Context("UpdateAndOpenProject"), args).Result;
                Assert.True(res.IsOk, res.ToString());
                vim.Marker.api.CloseProject();
                return prj;
            }
            finally { File.Delete(file); }
        }

        static T[] Records<T>(byte[] blob, vim.Storage3Def storage) where T : struct
        {
            var size = Marshal.SizeOf(typeof(T));
            var handle = GCHandle.Alloc(blob, GCHandleType.Pinned);
            try
            {
                return Enumerable.Range(0, storage.items_count).Select(i =>
                    Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject() + (int)storage.offset + i * size)).ToArray();
            }
            finally { handle.Free(); }
        }

        /// <summary>The rest of the scene processor's output: each part scene's search tree (scene3's trees record),
        /// the viewer's QuantizedBvh over its objects' boxes (a leaf per object; the objects' matrices are identity).</summary>
        static void AddTrees(string projectFolder)
        {
            foreach (var file in Directory.GetFiles(projectFolder, "scene3", SearchOption.AllDirectories))
            {
                var scene = vim.Scene3Def.Deserialize(new MemoryStream(File.ReadAllBytes(file)));
                var blobPath = Path.Combine(Path.GetDirectoryName(file), scene.blobs[0].path);
                var blob = File.ReadAllBytes(blobPath);
                var fragments = Records<vim.Fragment3Def>(blob, scene.fragments[0]);
                var boxes = Records<vim.Object3Def>(blob, scene.objs[0]).Select(o =>
                {
                    var points = Enumerable.Range(o.fragment_index, o.fragment_count).SelectMany(f => Enumerable.Range(0, fragments[f].verticesCount)
                        .Select(v => (int)fragments[f].storage.offset + v * 12)
                        .Select(at => new Vector3(BitConverter.ToSingle(blob, at), BitConverter.ToSingle(blob, at + 4), BitConverter.ToSingle(blob, at + 8)))).ToList();
                    return (min: points.Aggregate(Vector3.Min), max: points.Aggregate(Vector3.Max));
                }).ToList();
                var tree = new viewer::SceneBuilder.QuantizedBvh();
                tree.setQuantizationValues(boxes.Select(b => b.min).Aggregate(Vector3.Min), boxes.Select(b => b.max).Aggregate(Vector3.Max));
                tree.quantizedLeafNodes = new viewer::SceneBuilder.QuantizedBvh.Node[boxes.Count];
                for (int i = 0; i < boxes.Count; i++)
                {
                    var (min, max) = boxes[i];
                    tree.quantizedLeafNodes[i].m_escapeIndexOrTriangleIndex = i;
                    tree.quantize(ref tree.quantizedLeafNodes[i].aabbMin, ref min, false);
                    tree.quantize(ref tree.quantizedLeafNodes[i].aabbMax, ref max, true);
                }
                tree.buildInternal();
                var output = new MemoryStream();
                output.Write(blob, 0, blob.Length);
                var writer = new BinaryWriter(output);
                tree.Serialize(writer);
                writer.Flush();
                scene.trees = new List<vim.Storage3Def> { new vim.Storage3Def { blob_index = 0, offset = blob.Length, lenght = output.Length - blob.Length } };
                File.WriteAllBytes(blobPath, output.ToArray());
                File.WriteAllBytes(file, vim.Scene3Def.SerializeToBytes(scene));
            }
        }

        /// <summary>The viewer without the hub, as StartupSettingsManager leaves it with no viewer.config: a
        /// consolidated binary (an open does not wait for the service; markers open read-only), handed to the core
        /// as AppEntryPointBase hands it.</summary>
        static void Consolidated()
        {
            viewer::config.StartupSettings.IsBinaryConsolidated = true;
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = true;
        }
    }
}
