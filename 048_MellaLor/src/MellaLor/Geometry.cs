/*
 * Reads a Wavefront OBJ text file into a scene of meshes, nodes and materials, with materials
 * taken from MTL libraries. Parse walks the file line by line and collects positions, normals,
 * texture coordinates and faces into a pending Mesh. A usemtl, g or o line closes that mesh
 * through closeCurrentMesh, which stores it with StoreMesh and brackets it in a node with
 * StartNode and DoneNode. ParseMatLib rebuilds the shared m_mats table, and Parse reads
 * current_mat from it. The file also holds the generated resource accessor and the settings
 * singleton.
 */
#nullable disable
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using amazon.lib;
using ralveto;
using vim;
using vim.Vimexp2;
using vimexp;
using Project = vimexp.Project;
using BoundingBoxXYZ = vim.BoundingBoxXYZ;
using Quaternionf = System.ValueTuple<float, float, float, float>;

namespace MellaLor
{
  internal class Scene : vimexp.Scene
  {
    public string file_name { get; private set; }

    /// <summary>
    /// Every node started here gets this value as its type name.
    /// </summary>
    private const string _typeName = "OBJ-Export";

    public Scene(string file_name, Project.SceneStorageDesc sc, UnitInfo unitInfo) : base(sc, unitInfo)
    {
      // Creates a box when the node has none, so that bbox is never null when points are added
      // later.
      if (sc.node.aabb == null)
        sc.node.aabb = new BoundingBoxXYZ();
      bbox = sc.node.aabb;
      entityExport = EntityExport.Create(sc.EntityStorage);
      this.file_name = file_name;
      m_saver.WriteUnits(UnitInfo.Units);
    }

    /// <summary>
    /// Returns Success, Cancel when the progress bar is cancelled, or Failed when the table has no
    /// default material or any exception is thrown.
    /// </summary>
    public ResultInfo Parse(Evvirel.ProgressBar pb, bool isRenderAppearance)
    {
      var mesh = new Mesh(true);
      var ml = new vMaterialLinker();
      Materilal current_mat = null;
      string line;
      using var lso = ralveto.Utils.LogStopwatch.New("Parsing scene", null);
      try
      {
        Log.Write($"render appearance: {isRenderAppearance}");
        using (var file = new StreamReader(file_name))
        {
          // fl is the file length in bytes, and l counts the characters of non-empty lines. For
          // example, 5000 characters read from a 10000-byte file reports 0.5.
          var fl = file.BaseStream.Length;
          double l = 0;

          pb.Value = 0;
          // If no file named "empty" exists, ParseMatLib leaves the table holding only its
          // "default" material. The next line can therefore take the first entry as the starting
          // material.
          ParseMatLib("empty");

          current_mat = m_mats.Values.ElementAt(0);

          if (current_mat == null)
            return new ResultInfo(Result.Failed, "No default material");

          var containsNormals = true;
          var objName = "Object";
          ElementInfo curElemInfo = null;
          NodeData objNodeData = null;

          // Stores the pending mesh under the current element, starting an element named objName
          // if none is open, and reports whether an element was closed. With closeEmpty false, an
          // open element with no pending mesh stays open. The linker is always reset to hold only
          // current_mat.
          bool closeCurrentMesh(bool closeEmpty = true)
          {
            var res = false;
            if (mesh.Positions.Count > 0)
            {
              mesh.AddSurface();
              if (curElemInfo == null)
              {
                curElemInfo = new ElementInfo(ElementInfo.Flags.None);
                StartNode(objName, _typeName, 0, null, out curElemInfo.entityId);
                objName = "Object";
              }
              StoreMesh(mesh, ml, ref objNodeData);
              DoneNode(curElemInfo, objNodeData);
              objNodeData = null;
              mesh = new Mesh(false);
              curElemInfo = null;
              res = true;
            }
            else if (curElemInfo != null && closeEmpty)
            {
              DoneNode(curElemInfo, objNodeData);
              curElemInfo = null;
              res = true;
            }
            ml = new vMaterialLinker();
            ml.data.materials.Add(current_mat.Id);
            return res;
          }

          // These counters name unnamed objects and groups in order: obj0, obj1 and group0,
          // group1.
          var nameRe = 0;
          var groupRe = 0;
          while ((line = file.ReadLine()) != null)
          {
            // Cancellation is checked before each line, so a cancelled run returns without storing
            // the pending mesh.
            if (pb.isCanceled)
              return new ResultInfo(Result.Cancel);
            if (line.Length == 0)
              continue;

            l += line.Length;
            pb.Step((float)(l / fl), "parse OBJ file");
            var tokens = line.Split(new char[] {' '},
              StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
              continue;

            // This is recomputed on every line and only matters for faces. "f 1/1/1 2/2/2 3/3/3"
            // gives true and "f 1 2 3" gives false.
            containsNormals = line.Contains('/');

            switch (tokens[0])
            {
              case "mtllib":
                // Without render appearance, mtllib lines are skipped and faces keep the default
                // material.
                if (!isRenderAppearance)
                  break;
                // The name is everything after "mtllib ", so spaces in it survive. For example,
                // "mtllib my mats.mtl" resolves to "my mats.mtl" in the OBJ file's directory.
                ParseMatLib(Path.Combine(Path.GetDirectoryName(file_name),
                  line.Substring(line.IndexOf("mtllib") + 7)));

                // ParseMatLib replaces the whole table, so the first non-null material of the new
                // library becomes current.
                Materilal defMat = null;
                foreach (var v in m_mats.Values)
                  if (v != null)
                  {
                    defMat = v;
                    break;
                  }

                if (defMat != null)
                  current_mat = defMat;
                else
                  Log.Write($"no materials in matlib '{file_name}'");
                break;
              case "v":
              {
                mesh.AddPosition(tokens);
                break;
              }
              case "vn":
              {
                mesh.AddNormal(tokens);
                break;
              }
              case "vt":
              {
                mesh.AddTextureCoordinate(tokens);
                break;
              }
              case "f":
              {
                // if face has '\' in the end, combine it with the next line
                if (tokens.Last() == "\\")
                {
                  // Example: "f 1 2 \" followed by "3 4" gives the tokens f, 1, 2, 3, 4. Every
                  // line that ends in a backslash loses its last token.
                  var concatList = new System.Collections.Generic.List<string>(tokens);
                  concatList.RemoveAt(concatList.Count - 1);
                  while ((line = file.ReadLine()) != null && line.Contains("\\")) {
                    tokens = line.Split(' ');
                    concatList.AddRange(tokens);
                    concatList.RemoveAt(concatList.Count - 1);
                  }
              
                  // The first line without a backslash ends the face. At end of file, nothing more
                  // is appended.
                  if (line != null) 
                  {
                    tokens = line.Split(' ');
                    concatList.AddRange(tokens);
                  }
                  tokens = concatList.ToArray();
                }

                mesh.AddIndexes_t(tokens, containsNormals);
                break;
              }
              case "usemtl":
              {
                // A bare "usemtl" with no name throws here, and the outer catch turns that into a
                // Failed result.
                var str = tokens[1];
                if (m_mats.TryGetValue(str, out var val))
                  current_mat = val;
                else
                  Log.WriteOnce($"material '{str}' not found");
                // A material change closes the mesh, so every stored mesh carries exactly one
                // material. A group started with no faces yet stays open for the faces that follow.
                closeCurrentMesh(false);
                break;
              }
              case "g" or "o":
              {
                // Any pending mesh or open element is closed before the new name takes effect.
                var newMesh = closeCurrentMesh();

                // A missing name gets a generated one. For example, a second unnamed "o" becomes
                // "obj1".
                if (tokens.Length == 1 || string.IsNullOrEmpty(tokens[1]))
                  objName = tokens[0] == "o" ? $"obj{nameRe++}" : $"group{groupRe++}";
                else
                  objName = tokens[1];
                  
                // When nothing was closed, no node is opened here. closeCurrentMesh opens one
                // lazily under objName when the first mesh is stored.
                if (newMesh)
                {
                  curElemInfo = new ElementInfo(ElementInfo.Flags.None);
                  StartNode(objName, _typeName, 0, null, out curElemInfo.entityId);
                }

                break;
              }
              case "#":
                break;
              default:
                Log.WriteOnce($"unknown tag '{tokens[0]}'");
                continue;
            }
          }

          // Flushes the mesh that was still pending at end of file, opening a node for it if none
          // is open.
          if (StoreMesh(mesh, ml, ref objNodeData))
          {
            if (curElemInfo == null)
            {
              curElemInfo = new ElementInfo(ElementInfo.Flags.None);
              StartNode(objName, _typeName, 0, null, out curElemInfo.entityId);
            }

            if (curElemInfo != null)
            {
              DoneNode(curElemInfo, objNodeData);
              curElemInfo = null;
            }
          }
        }
      }
      catch (Exception e)
      {
        // The full exception text, stack included, becomes the failure message.
        return new ResultInfo(Result.Failed, e.ToString());
      }

      return new ResultInfo(Result.Success);
    }

    /// <summary>
    /// Once a mesh holds more than 64000 positions (for example 64001), it is stored and replaced
    /// by an empty mesh. The new linker carries over only the last material, so faces that follow
    /// keep that material.
    /// </summary>
    private void SplitBigMesh(ref Mesh mesh, ref vMaterialLinker ml, ElementInfo curElemInfo, ref NodeData objNodeData)
    {
      if (mesh != null && mesh.Positions.Count > 64000)
      {
        mesh.AddSurface();
        // A linker with no materials is given the first table entry before the mesh is stored.
        if (ml.data.materials.Count == 0)
          ml.data.materials.Add(m_mats.Values.ElementAt(0).Id);
        StoreMesh(mesh, ml, ref objNodeData);
        var newmm = new vMaterialLinker();
        newmm.data.materials.Add(ml.data.materials.Last());
        ml = newmm;
        mesh = new Mesh(false);
      }
    }

    internal bool StoreMesh(Mesh mesh, vMaterialLinker ml, ref NodeData objNodeData)
    {
      // A mesh that fails Check is not stored at all, and the method returns false.
      if (mesh.Check(MaxFarSceneDistScaledSquared))
      {

        // The bounding box point uses the node transform when a NodeData already exists.
        AddBBoxPoint(mesh, objNodeData?.transform);
        Add(mesh);
        Add(ml);
        mesh.CloseMesh(false);

        var materials = ml.data.materials;
        StoreMeshData(mesh, materials, out var meshId, out var skinId);
        {
          if (objNodeData == null)
            objNodeData = new NodeData();
          // Only the first mesh stored into a NodeData sets its mesh and skin ids. Later meshes
          // just raise meshCount.
          if (objNodeData.meshId == null)
          {
            objNodeData.meshId = meshId;
            objNodeData.skinId = skinId;
            objNodeData.meshCount = 0;
          }
          // This is overwritten on every stored mesh, so it holds the offset of the last one.
          objNodeData.geometryTransform = GetTransform(mesh.vOffset);
          objNodeData.meshCount++;
        }
        return true;
      }
      return false;
    }

    internal static Transform_d GetTransform(in Vector3d offset)
    {
      return Transform_d.CreateTranslation(offset.x, offset.y, offset.z);
    }

    /// <summary>
    /// Rebuilds m_mats from an MTL file. The file is split on single spaces, and each property line
    /// applies to the material opened by the latest newmtl.
    /// </summary>
    internal void ParseMatLib(string matFile)
    {
      m_mats = new();
      string line;

      try
      {
        Materilal current_mat = null;

        // A missing file leaves the table empty, and the default material below fills it.
        if (File.Exists(matFile))
        {
          using var file = new StreamReader(matFile);
          while ((line = file.ReadLine()) != null)
          {
            if (line.Length == 0)
              continue;

            var obj = line.Split(' ');
            switch (obj[0])
            {
              case "newmtl":
                current_mat = new Materilal(obj);
                // A duplicate material name keeps its first entry in the table.
                if (!m_mats.ContainsKey(obj[1])) m_mats.Add(obj[1], current_mat);
                break;
              case "d":
                // The boolean picks the form: true for d and false for Tr.
                current_mat?.SetTransparency(obj, true);
                break;
              case "Tr":
                current_mat?.SetTransparency(obj, false);
                break;
              case "Kd":
                // The boolean picks the slot: true for Kd and false for Ks.
                current_mat?.SetColor(obj, true);
                break;
              case "Ks":
                current_mat?.SetColor(obj, false);
                break;
              case "map_Kd":
                // The first flag is true for map_Kd and map_d and false for map_bump. The second
                // flag is true only for map_d.
                current_mat?.SetTextureMap(obj, true, false, this);
                break;
              case "map_d":
                current_mat?.SetTextureMap(obj, true, true, this);
                break;
              case "map_bump":
                current_mat?.SetTextureMap(obj, false, false, this);
                break;
              default:
                continue;
            }
          }
        }

        // This ensures that Parse always finds at least one entry when no exception occurs.
        if (m_mats.Count == 0) 
          m_mats.Add("default", new Materilal());

        // Each id is calculated before the material is added to the scene.
        foreach (var mi in m_mats)
        {
          mi.Value.CalculateId();
          Add(mi.Value);
        }
      }
      catch (Exception ex)
      {
        Log.Write("Export material library is faild, exception {0}", ex.ToString());
      }
    }

    /// <summary>
    /// Maps a material name to its material. Each ParseMatLib call replaces the whole table.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, Materilal> m_mats;
  }

  namespace Properties
  {
    [System.Diagnostics.DebuggerNonUserCode]
    [System.Runtime.CompilerServices.CompilerGenerated]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    internal class Resources
    {
      private static System.Resources.ResourceManager resourceMan;
      private static System.Globalization.CultureInfo resourceCulture;

      internal Resources()
      {
      }

      [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
      internal static System.Resources.ResourceManager ResourceManager
      {
        get
        {
          // The manager is created on first access and then reused.
          if (object.ReferenceEquals(resourceMan, null))
          {
            System.Resources.ResourceManager temp = new System.Resources.ResourceManager("MellaLor.Properties.Resources", typeof(Resources).Assembly);
            resourceMan = temp;
          }
          return resourceMan;
        }
      }

      [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
      internal static System.Globalization.CultureInfo Culture
      {
        get
        {
          return resourceCulture;
        }
        set
        {
          resourceCulture = value;
        }
      }
    }
  }
  namespace Properties
  {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {

      /// <summary>
      /// Synchronized wraps the single instance so it can be used from more than one thread.
      /// </summary>
      private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

      public static Settings Default
      {
        get
        {
          return defaultInstance;
        }
      }
    }
  }
}
