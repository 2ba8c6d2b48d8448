// The tree model's members that its callers use, as TreeModelScene implements them (SceneBuilder.TreeModel*.cs, Phase7,
// SceneBuilder.TreeModelScene.cs); out of the build with TreeModelScene's files until they compile.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using amazon.lib;
using ralveto;
using ralveto.db;
using vim;
using Evvirel.Clashes;
using static Notifier.protocol.ShareClashes;
using static ralveto.Project;
using static ralveto.Project.Props5;
using EntityID = ralveto.Project.Props5.EntityID;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder
{
    public partial interface ITreeModel : ISceneProps
    {
        Task<TreeModelResult> AddVisualOperationsAsync(List<VisualOperation> vops);
        Task<TreeModelResult> ApplyClashAllAsync(vim.Marker marker, List<ClashV50> ui_clashes, bool redIsOpaque, TreeModelCancelToken token = null, double timeout_sec = 0);
        Task<TreeModelResult> ApplyClashOneAsync(vim.Marker marker, ClashSingleV50 ui_clash, bool redIsOpaque, TreeModelCancelToken token = null, double timeout_sec = 0);
        Task<TreeModelResult> ApplyClashesAsync(List<ClashV60> itemsV60, TreeModelCancelToken token = null, double timeout_sec = 0);
        Task<TreeModelResult> AddClashesAsync(List<ClashV70> clashesV70, TreeModelCancelToken token, double timeout_sec);
        Task<TreeModelResult> ApplyShareClashesAsync(List<Notifier.protocol.ShareClashes.ClashV70> sclashesV70, TreeModelCancelToken token = null, double timeout_sec = 0);
        void ClearSelectedHeads();
        IEnvBCFImpl CreateEnvBCFImpl(vim.AppOp.Context ctx);
        ResultInfo Delete(List<EntityID> entities, UserAttrib userAttrib);
        ResultInfo Delete(EntityID entity, UserAttrib userAttrib);
        void DeselectPostSelectedInSelected();
        Task<TreeModelResult> DoVisualOperation(VisualOperationEnum op, Color32 color, TreeModelCancelToken? token = null, double timeout_sec = 0.0);
        EntityID EntityIDbyObj(Obj obj, SelectionResolver.SelectionResolutionType selectionType);
        bool GetAABB(EntityID entityId, out Vector3 aabbMin, out Vector3 aabbMax, bool includeTestFit = true);
        bool GetAABB(IReadOnlyList<EntityID> entities, out Vector3 aabbMin, out Vector3 aabbMax, bool includeTestFit = true);
        bool GetAABB(ClashV70Item clashV70Item, out Vector3 aabbMin, out Vector3 aabbMax);
        bool GetAABB(List<ClashV70Item> clashV70Items, out Vector3 aabbMin, out Vector3 aabbMax);
        string GetATID(EntityID entityID);
        IEnumerable<KeyValuePair<int, ralveto.Project.Props5.ArrayStates>> GetAllHiddenAndUnloadedStates();
        List<Obj> GetAllObjsOfSameEntity(Obj obj);
        System.Threading.Tasks.Task<TreeModelResultAllProps> GetAllPropsAsync(EntityID entityID, TreeModelCancelToken token = null, double timeout_sec = 0);
        int GetAllSelectedAndNotPostSelected(List<EntityID> buffer);
        int GetAllSelectedChildrenCount(EntityID entityID);
        Task<TreeModelResultAttribValues> GetAttribValuesAsync(AttribBase attrib, TreeModelCancelToken token = null, double timeout_sec = 0);
        IEnumerable<EntityID> GetChildrenIsSelectedOrIsAnyChildsSelected(EntityID entityID);
        Task<ValueTuple<TreeModelResult, Dictionary<EntityID, Color32>>> GetColorsAsync(List<EntityID> entityes, TreeModelCancelToken token, double timeout_sec);
        Task<TreeModelResultCommonAttribValues> GetCommonAttribValuesForSelectedAsync(TreeModelCancelToken token = null, double timeout_sec = 0);
        int GetCountChildren(EntityID entityID);
        SmartSelection GetCurrentSelection();
        long GetEvvirelId(EntityID entityID);
        bool GetInstanceCadPartTransform(EntityID instId, out vim.Transform_d transform, bool virt = true);
        bool GetIsAnyChildsSelected(EntityID entityID);
        bool GetIsHiden(EntityID entityID);
        bool GetIsHidenInHierarchy(EntityID entityID);
        bool GetIsPostSelected(EntityID entityID);
        bool GetIsRequiredInHierarchy(EntityID entityID);
        bool GetIsSelected(EntityID entityID);
        bool GetIsSelectedAABB(out Vector3 aabbMin, out Vector3 aabbMax);
        bool GetIsSelectedHead(EntityID entityId);
        bool GetIsSelectedInHierarchy(EntityID entityID);
        bool GetNotHiddenAABB(out Vector3 aabbMin, out Vector3 aabbMax);
        List<EntityID> GetPath(EntityID entityID);
        void GetPathNonAlloc(EntityID entityID, List<EntityID> list);
        int GetPostSelected(List<EntityID> buffer, int indx, int count);
        int GetSelected(List<EntityID> buffer, int indx, int count);
        void GetUnloadLoadHeads(out List<EntityID> unload, out List<EntityID> load, out List<EntityID> all);
        List<SceneBuilder.VisualOperation> GetVisualOperations();
        bool HasChildren(EntityID entityID);
        List<EntityID> HeadEntityIdByEvvirelId(long headEvvirelId, long elementEvvirelId);
        EntityID InstanceCadPartEntityIDbyObj(Obj obj);
        bool IsCancelRequested { get; }
        bool IsHead(EntityID entityId);
        bool IsHeadLoaded(EntityID entityId);
        bool IsLowestHead(EntityID entityId);
        EntityID? LastInteracted { get; }
        vim.LinkPreset LinkPreset_CreateFromCurrent(string name);
        List<EntityID> LinkPreset_GetHeadLoaded(vim.LinkPreset linkPreset);
        bool LinkPreset_IsAllHeadsLoaded(vim.LinkPreset linkPreset);
        Task<TreeModelResult> PrepareForSaveAsync(List<VisualOperation> vops, bool asAppearSet = false, TreeModelCancelToken token = null, double timeout_sec = 0);
        IEnumerable<EntityID> PruneBelowWithoutHeads(IEnumerable<EntityID> entities);
        List<SceneBuilder.VisualOperation> RemoveIgnoredVisualOperations(List<VisualOperation> vops, bool forAppearSet);
        void RequestAttribValues(AttribBase attrib, Action<TreeModelResultAttribValues> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
        void RequestAttribValuesContains(AttribBase attrib, string substring, Func<AttribBase.ValueType, DoubleLongUnion, string> format, Action<TreeModelResultAttribValues> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
        void RequestAttribsByNameContains(string substring, Action<TreeModelResultAttribsByNameContains> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
        void RequestCancel(TreeModelCancelToken token = null);
        void RequestPrepareForSave(vim.MarkerSearchSet mss, ralveto.Project.Props5.Search.Set set, Action<TreeModelResult> answer, TreeModelCancelToken token = null, double timeout_sec = 0);
        void RequestSetIsSelected(ralveto.Project.Props5.Search.Condition condition, Action<TreeModelResult> answer);
        void ResetClashes();
        Task<TreeModelResult> RunClashesTestAsync(TreeModelCancelToken token, SClashesTestCustomization sCustom, ClashesAPI.ProgressData progress, Action CheckingAndRestoringObjectIDsAction, Func<ClashesPair, bool> accum);
        bool Saved_IsAllHeadsLoaded();
        bool Saved_IsHeadLoaded(EntityID entityId);
        void SetIsPostSelected(EntityID entityID, bool value);
        Task<TreeModelResult> SetIsSelectedClashAsync(vim.Marker marker, int? clashIndex);
        void SetIsSelectedHead(EntityID entityId, bool value);
        int SetPostSelectedFromSelected(int indx, int count);
        void SetSelectedHeads();
        Task<TreeModelResult> SetSelectionAsync(SelectBox.SelectBoxContours selectBox, SelectionTypeEnum selectionType, bool includeTransparent = true, bool partialSelection = false, SelectionResolver.SelectionResolutionType selectionResolutionType = SelectionResolver.SelectionResolutionType.FirstObject, TreeModelCancelToken token = null, double timeoutInSec = 0);
        Task<TreeModelResult> SetVisualOperationsAsync(List<VisualOperation> vops, TreeModelCancelToken? token = null, double timeout_sec = 0.0);
        void UnPostSelectedAll();
    }

    // the selection side its callers reach through the scene properties (the tree model is one)
    public partial interface ISceneProps
    {
        void Cancel(TreeModelCancelToken token = null);
        int CountPostSelected { get; }
        int GetAllPostSelected(List<EntityID> buffer);
        int GetAllSelected(List<EntityID> buffer);
        bool IsBusy { get; }
        Task<TreeModelResult> PrepareForSaveAsync(vim.Marker.SelectionNames selectionNames, TreeModelCancelToken token = null, double timeout_sec = 0);
        Task<TreeModelResult> RestoreEntitiesAsync(vim.Marker.SelectionNames selectionNames, TreeModelCancelToken token = null, double timeout_sec = 0);
        void SetIsSelected(EntityID entityID, bool value);
        Task<TreeModelResult> SetIsSelectedAsync(ralveto.Project.Props5.Search.Condition condition, TreeModelCancelToken token = null, double timeout_sec = 0);
        void SetLastInteracted(EntityID? entity);
        int CountSelected { get; }
        void UnSelectedAll();
        List<EntityID> GetAllLinks(bool? loaded);
        int GetPathSelected(List<int> index, List<EntityID> buffer, int indx, int count);
    }
}
