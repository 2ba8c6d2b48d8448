// Written from its callers (SceneProps.Instance users) and from the members of TreeModelScene that
// implement them: the entity properties side of the scene's tree model (names, node types, unit
// transforms, attributes and quick attribute values, links and their heads).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using amazon.lib;
using EntityID = ralveto.Project.Props5.EntityID;
using AttribBase = ralveto.db.AttribBase;
using EntityIdNamed = ralveto.Project.Props5.EntityIdNamed;
using HierarchyNodeType = ralveto.db.HierarchyNodeType;
public sealed partial class SceneBuilder
{
    public partial interface ISceneProps : IHeads
    {
        ResultInfo SetUnitTransform(EntityID entity, ref vim.UnitTransform unitTransform, in Vector3? rotationPoint, bool fromUndoRedo, bool updateProjectOffset);
        vim.UnitTransform GetUnitTransform(EntityID entity);
        bool GetCadModelMatrix(EntityID instId, out vim.Transform_d transform);
        bool Find(EntityID entityId, out ralveto.Project.PermanentInstanceCadPartId permanentId);
        bool Find(ralveto.Project.PermanentInstanceCadPartId permanentId, out EntityID entityId);
        ResultInfo InsertOrReplace(List<EntityID> entities, ralveto.db.UserAttrib userAttrib, ralveto.Project.Props5.Value value);
        IEnumerable<EntityID> GetChildren(EntityID entityID);
        EntityIdNamed GetEntityIdNamed(EntityID entityId);
        string GetEvvirelName(EntityID entityID, string unknownName = "Unknown");
        HierarchyNodeType GetNodeType(EntityID entityID);
        void GetSourceFileInfo(EntityID entity, out string fullCadId, out vim.HostApp.Id hostAppId, out string sourceFilePath, out string externalUuid);
        bool GetSelectionStorageItemLIIL(EntityID entityId, out vim.SearchProto.SelectionStorageItemLIIL item);
        void Restore(vim.SearchProto.SelectionStorageItemLIIL itemLIIL, List<EntityID> entity_items);
        bool IsLinkLoaded(EntityID id);
        void RequestCategories(Action<TreeModelResultCategories> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
        void RequestAttribs(ralveto.Project.Props5.Search.PropertyCondition.NameType category, Action<TreeModelResultAttribs> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
        Task<TreeModelResultQuickAttribValues> GetQuickAttribValuesAsync(List<EntityID> entities, List<AttribBase> attribs, bool cached, AttribBase.FlagsEnum flags, TreeModelCancelToken token = null, double timeout_sec = 0, bool Internal = false);
        Task<TreeModelResultQuickAttribValues> GetQuickAttribValuesAsync(List<EntityID> entities, List<AttribBase> attribs, TreeModelCancelToken token = null, double timeout_sec = 0);
        Task<TreeModelResult> PrepareForSaveAsync(vim.MarkerSearchSet mss, ralveto.Project.Props5.Search.Set set, TreeModelCancelToken token = null, double timeout_sec = 0);
        void RequestQuickAttribValues(List<EntityID> entities, List<AttribBase> attribs, Action<TreeModelResultQuickAttribValues> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
        void RequestQuickAttribValues(List<EntityID> entities, List<AttribBase> attribs, bool cached, AttribBase.FlagsEnum flags, Action<TreeModelResultQuickAttribValues> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
    }
}
