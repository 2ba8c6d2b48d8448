/*
 * Assigns each exported entity a hierarchy node type, an authoring-tool id and an entity path, and
 * records them in the entity storage. Two stacks hold the node types and paths of the entities
 * currently open, so a child's path can depend on its parent. PushPathItemFor fills both stacks
 * and PopPathItem empties both in step, so calls must nest the same way the hierarchy is walked.
 * Create hands back the Rhino-specific subclass, which supplies the id and path rules.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using ralveto.db;
using vimexp;
using Attrib = ralveto.db.Attrib;

namespace Evvirel
{


	public abstract class EvvirelIdGenerator
	{
	    private readonly vimexp.EntityStorage _entityStorage;
	    /// <summary>
	    /// Paths of the currently open ancestors, with the direct parent on top. It is always
	    /// pushed and popped together with _nodeTypePath, so both stay at the same depth.
	    /// </summary>
	    private readonly Stack<vim.EntityPath> _evvirelIdPath = new Stack<vim.EntityPath>();
	    private readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();

	    protected abstract string GetAuthoringToolId(HierarchyNodeType nodeType, RhinoObject rhinoObject);
	    protected abstract vim.EntityPath GetPath(RhinoObject rhinoObject, HierarchyNodeType nodeType, string authoringToolId);

	    protected EvvirelIdGenerator(vimexp.EntityStorage entityStorage)
	    {
	        _entityStorage = entityStorage;
	    }


	    public static EvvirelIdGenerator Create(vimexp.EntityStorage entityStorage)
		{
			return new RhinoEvvirelIdGenerator (entityStorage);
		}

	    /// <summary>
	    /// A boxed int means a layer-style collection, an InstanceObject means a block insert, and
	    /// anything else is plain geometry. The RhinoObject overload of PushPathItemFor never
	    /// passes an int, so that path only yields Insert or Geometry.
	    /// </summary>
	    protected HierarchyNodeType GetHierarchyNodeTypeType(object o)
	    {
	        return (o as int? != null) ? HierarchyNodeType.Collection :
	            (o as InstanceObject != null) ? HierarchyNodeType.Insert : HierarchyNodeType.Geometry;
	    }

	    protected string GetRevitElementId()
	    {
	        return string.Empty;
	    }

	    protected string GetNavisworksGuid()
	    {
	        return string.Empty;
	    }

	    protected vim.EntityPath GetDefaultPath()
	    {
	        var parentPath =  ParentPath;
	        var type = ParentNodeType;
			return null;
	    }

		protected enum ENodeType
		{
			Partition = 0,
			Layer	= 1,
			Collection = 2,
			Insert = 3,
			Group = 4,
			Composite = 5,
			Geometry = 6
		}

	    /// <summary>
	    /// Null when nothing is open, which GetPath treats as a top-level entity.
	    /// </summary>
	    protected vim.EntityPath ParentPath
	    {
	        get { return _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null; }
	    }

	    /// <summary>
	    /// Falls back to Partition when the stack is empty, so a top-level entity reports a
	    /// Partition parent.
	    /// </summary>
	    protected HierarchyNodeType ParentNodeType
	    {
	        get { return _nodeTypePath.Count > 0 ? _nodeTypePath.Peek() : HierarchyNodeType.Partition; }
	    }

	    /// <summary>
	    /// Layers become Collection nodes with no authoring-tool id, and their path is built from
	    /// the layer name alone.
	    /// </summary>
	    public void PushPathItemFor(int itemId, int layerIdx)
		{
			var nodeType = HierarchyNodeType.Collection;
			var path = vim.EntityPath.CreateFromName(RhinoDoc.ActiveDoc.Layers[layerIdx].Name);
            _entityStorage.StoreEvvirelParams(itemId, nodeType,null, path);
            _nodeTypePath.Push(nodeType);
			_evvirelIdPath.Push(path);
        }


	    /// <summary>
	    /// The order matters. Type, id and path are computed while the parent is still on top of
	    /// the stacks, and only then is this entity pushed, so GetPath sees its parent rather than
	    /// itself.
	    /// </summary>
	    public void PushPathItemFor(int itemId, RhinoObject rhinoObject)
		{
	        var nodeType = GetHierarchyNodeTypeType(rhinoObject);
			var authoringToolId = GetAuthoringToolId(nodeType, rhinoObject);
			var path = GetPath(rhinoObject, nodeType, authoringToolId);
			_entityStorage.StoreEvvirelParams(itemId, nodeType, authoringToolId, path);
	        _nodeTypePath.Push(nodeType);
	        _evvirelIdPath.Push(path);
		}

		/// <summary>
		/// Must follow each PushPathItemFor once the entity's children are done. Popping with
		/// nothing pushed makes Stack.Pop throw InvalidOperationException.
		/// </summary>
		public void PopPathItem()
		{
		    _nodeTypePath.Pop();
		    _evvirelIdPath.Pop();
		}

	    private void Store(int itemId, string authoringToolId, vim.EntityPath path)
	    {
	        if (authoringToolId != null)
	            _entityStorage.AddAttribute(itemId, EntityAttributes.EvvirelAuthoringToolIdAttrib, authoringToolId);
	        Attrib entityPathAttrib = EntityAttributes.EntityPathAttrib;var serialized = vim.EntityPath.SerializeToBytes(path);_entityStorage.AddAttribute(itemId, entityPathAttrib, serialized);
	        Attrib evvirelIdAttr = EntityAttributes.EvvirelIdAttrib;
	        _entityStorage.AddAttribute(itemId, evvirelIdAttr, (long) path.Hash);
	    }

		public sealed class RhinoEvvirelIdGenerator : EvvirelIdGenerator
		{
			public RhinoEvvirelIdGenerator (vimexp.EntityStorage entityStorage) : base (entityStorage)
			{
			}

			/// <summary>
			/// Returns the object's Guid as text. SetSelection and ApplyIsolate in IssueTracker
			/// match entities back to Rhino objects by this exact string.
			/// </summary>
			protected override string GetAuthoringToolId(HierarchyNodeType nodeType, RhinoObject rhinoObject)
			{
				return rhinoObject.Id.ToString();
			}

			/// <summary>
			/// Top-level entities, collections and children of collections use the authoring-tool
			/// id, or the object's name when the id is null. Deeper children use the id or the
			/// fixed name "RhinoObject". Because GetAuthoringToolId never yields null here, the id
			/// branch is the one that runs from PushPathItemFor.
			/// </summary>
			protected override vim.EntityPath GetPath (RhinoObject rhinoObject, HierarchyNodeType nodeType, string authoringToolId)
			{
				var parentPath = ParentPath; var parentNodeType = ParentNodeType;
			    return (parentPath == null || nodeType == HierarchyNodeType.Collection || parentNodeType == HierarchyNodeType.Collection) ?
			        (authoringToolId != null ? vim.EntityPath.CreateFromAuthoringToolId(authoringToolId) : CreateEntityPathFromName(rhinoObject)) :
			        (authoringToolId != null ? vim.EntityPath.CreateFromAuthoringToolId(authoringToolId) : vim.EntityPath.CreateFromName("RhinoObject"));
			}

			/// <summary>
			/// Empty or missing object names fall back to "RhinoObject".
			/// </summary>
			public vim.EntityPath CreateEntityPathFromName(RhinoObject rhinoObject)
			{
				return vim.EntityPath.CreateFromName(string.IsNullOrEmpty(rhinoObject.Name) ? "RhinoObject" : rhinoObject.Name);
			}
		}
	}
}
