/*
 * Tracks the chain of Revit documents and link instances being exported and binds each one to a
 * Scene through the id-to-node map from SetDoc2BindNode. That map must be set before Init, because
 * Init pushes the host document and PushDocument looks it up. Each successful push selects or
 * creates the current scene, and PopDocument returns to the scene of the document below. Close
 * finishes every scene and clears the shared state.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using amazon.lib;
using System.Collections.Generic;
using vimexp;

namespace GarveNia
{
  public static class DocumentStack
  {
    struct DocNode
    {
      public Document Document { get; set; }
      public Instance Instance { get; set; }
    }

    static Scene CurrentScene { get; set; }
    static Stack<DocNode> Stack { get; } = new Stack<DocNode>();
    /// <summary>
    /// Keyed by the bound node's source_id, so several documents bound to one node share a scene.
    /// </summary>
    static Dictionary<string, Scene> Scenes { get; } = new Dictionary<string, Scene>();

    static Dictionary<string, Project.SceneStorageDesc> Doc2BindNode
    {
      get;
      set;
    }

    static bool _noNestedLinkInstansing;


    public static void Init(Document doc, ElementId viewId, bool noNestedLinkInstansing)
    {
      _noNestedLinkInstansing = noNestedLinkInstansing;

      // reset stack
      Stack.Clear();
      // reset global data structures
      Rooms.Clear(doc, viewId);

      Scenes.Clear();

      PushDocument(doc, null);
    }

    public static void SetDoc2BindNode(Dictionary<string, Project.SceneStorageDesc> value)
    {
      Doc2BindNode = value;
    }

    public static ResultInfo Close(bool cancel = false)
    {
      var ret = new ResultInfo(Result.UnknownError);

      if(Scenes == null)
      {
        return ret;
      }

      // Set when at least one scene closed without cancel was not empty; if none was, the result
      // is forced to UnknownError.
      bool m_DWGEmpty = false;
      Log.Write("closing {0} scenes", Scenes.Count);
      foreach(var scene in Scenes)
      {
        try
        {
          // don't return if Close returned something but OK even if cancel is true
          if(!cancel)
          {
            m_DWGEmpty |= !scene.Value.IsEmpty;
          }

          if(scene.Value.Close(cancel).IsOk)
          {
            ret = ResultInfo.Ok;
          }
        }
        catch(Exception e)
        {
          Log.WriteError("DocStack.Close", e);
          ret = new ResultInfo(Result.RevitException, e.Message);
          // After an exception the remaining scenes are closed with cancel set.
          cancel = true;
        }
      }


      CurrentScene = null;

      Scenes.Clear();
      // This clears the dictionary passed to SetDoc2BindNode, not a copy, so the map must be
      // supplied again before the next Init.
      Doc2BindNode.Clear();

      GC.Collect();
      if(m_DWGEmpty == false)
      {
        ret = new ResultInfo(Result.UnknownError);
      }
      return ret;
    }

    public static Document GetCurrentDocument()
    {
      return Stack.Peek().Document;
    }

    internal static Scene GetCurrentScene()
    {
      return CurrentScene;
    }

    public static bool PushDocument(Document doc, Transform trans, Instance instance = null)
    {
      if(Stack.Count > 0)
      {
        var cur = Stack.Peek();
        // Pushing the entry already on top is a no-op that returns true without adding a stack
        // entry or an indent.
        if((object)cur.Document == doc && (object)cur.Instance == instance)
        {
          return true;
        }
      }

      string docId;
      if(instance == null)
      {
        docId = CommonUtils.GetDocId(doc);
      }
      else
      {
        docId = CommonUtils.GetLinkInstanceFileName(instance);
        // With the flag set, a nested link is looked up under the name from GetCombinedLinkName
        // instead of its file name.
        if(_noNestedLinkInstansing && CommonUtils.IsNestedLink(instance))
        {
          docId = CommonUtils.GetCombinedLinkName(instance, docId);
        }
      }

      if(!Doc2BindNode.TryGetValue(docId, out var node))
      {
        Log.Write("Warning: Scene {0} not found in the VIB Project", docId);
        Log.PushIndent();
        return false;
      }

      var nodeName = node.node.source_id;
      if(node.node.invisible)
      {
        Log.Write("OnDocument : Skip invisible '{0}'", docId);
        return false;
      }

      var fFound = Scenes.TryGetValue(nodeName, out var scene);
      // A scene that already has meshes is not exported again, so a file linked more than once is
      // written only by its first instance.
      if(scene != null && scene.stats.meshobj > 0)
      {
        Log.Write("OnDocument : Skip '{0}' ({1}). another scene instance already exported", docId, nodeName);
        return false;
      }

      Log.Write("OnDocument '{0}' ({1}) {{", docId, nodeName);
      Log.PushIndent();
      Stack.Push(new DocNode { Document = doc, Instance = instance });

      if(!fFound)
      {
        var fabricationParts = TryGetFabricationName(doc);
        CurrentScene = new Scene(node, docId, fabricationParts, CommonUtils.IsLinkedIfcModel(doc));
        try
        {
          var category = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Parts);
          CurrentScene.IsPartsCategoryVisible = category?.get_Visible(CommonUtils.UiDocument.ActiveView) == true;
        }
        catch(Exception ex)
        {
          Log.Write($"error getting CurrentScene.IsPartsCategoryVisible: {ex}");
        }

        Scenes.Add(nodeName, CurrentScene);
      }
      else
      {
        CurrentScene = scene;
      }

      // Records the mesh count on entry so PopDocument can log how many objects this visit added.
      CurrentScene.StatsPrevObjs = (int)CurrentScene.stats.meshobj;

      return true;
    }

    private static Dictionary<ElementId, string> TryGetFabricationName(Document doc)
    {
      Dictionary<ElementId, string> fabricationParts = new Dictionary<ElementId, string>();

      return fabricationParts;
    }

    public static void PopDocument()
    {
      // assuming Stack always has one element, never remove it
      if(Stack.Count > 1)
      {
        Stack.Pop();
      }

      // With only the host entry left, the stack stays as it is, but OnLinkEnd and the scene
      // switch still run.
      var addedNumMesh = (int)CurrentScene.stats.meshobj - CurrentScene.StatsPrevObjs;
      // The scene to return to is found by the new top document's GetDocId, so it is the scene
      // bound to that document, not to a link instance.
      Doc2BindNode.TryGetValue(CommonUtils.GetDocId(Stack.Peek().Document), out var node);

      CurrentScene.OnLinkEnd();

      CurrentScene = Scenes[node.node.source_id];

      Log.PopIndent();
      Log.Write("}} {0} objs added", addedNumMesh);
    }
  }
}
