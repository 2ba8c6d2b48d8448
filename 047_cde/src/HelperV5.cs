/*
 * Helpers that drive the scene tree model: saving and restoring selection and post-selection,
 * building search-set token expressions, queuing visual operations such as isolate, hide and
 * color, and loading or unloading linked models. Most calls reach the tree model through the
 * treeModel property, which looks up SceneBuilder.Instance on every access and is null until a
 * scene exists, so nearly every method checks it first and returns null or OK when it is missing.
 * Visual operation work is usually handed to SceneOperationsQueue; the _WithBlockUI variants
 * enqueue and await, and the plain variants run directly. Link loading follows one fixed order:
 * ClearSelectedHeads, then SetIsSelectedHead on each lowest head, then
 * FinalizeHeadAndChildsSelection to push the flags up to parent heads, and only then a scene
 * reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using aux;
using vim.AppOp;
using SSet;
using UnityEngine;
using VOP_op = SceneBuilder.VisualOperationEnum;
using VOP_data = SceneBuilder.VisualOpData;
using VOP = SceneBuilder.VisualOperation;
using Debug = UnityEngine.Debug;

public static class HelperV5
{
    /// <summary>
    /// Threshold on post-selected counts. GetPostSelectionCountStrategy compares against it both
    /// the post-selected count and the gap between the selected and post-selected counts.
    /// </summary>
    public const int SELECTION_INSPECTOR_VOP_ENTITIES_COUNT = 500;
    public const string ExcelFileExtension = "xlsx";
    public const string ExcelFileDescription = "Microsoft Excel";
    public const int ALWAYS_BIG_ELEM_HEIGHT = 32;
    /// <summary>
    /// Element heights in UI units: UIElementHeight returns ALWAYS_BIG_ELEM_HEIGHT on tablets and
    /// STANDALONE_ELEM_HEIGHT otherwise.
    /// </summary>
    private const int TABLET_ELEM_HEIGHT = 32;
    private const int STANDALONE_ELEM_HEIGHT = 24;

    public static bool IsCurrentVisualsAreIssueVisuals { get; private set; } = false;
    /// <summary>
    /// True only while AddVisualOperationsAsync or SetVisualOperationsAsync awaits the tree model
    /// with preserveCurrentSelection set. Each of them resets it to false once that await returns.
    /// </summary>
    public static bool IsRunningPreserveSelectionVisualOperation { get; private set; } = false;

    public static SearchSetStatusUtil searchSetStatusUtil = new ();
    /// <summary>
    /// Resolved again on every access, so it becomes null again if SceneBuilder.Instance goes away.
    /// Methods that use it more than once may see different values between uses.
    /// </summary>
    private static SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;
    private static StringBuilder names_buffer = new StringBuilder(2048);
    /// <summary>
    /// Shared scratch list for the load and unload link methods. Each of them clears it before and
    /// after use, so it holds no entries between calls.
    /// </summary>
    private static List<ralveto.Project.Props5.EntityID> lowestHeadsBuffer = new List<ralveto.Project.Props5.EntityID>();
    public const string EvvirelPlusRed = "<color=#ED1C24>Evvirel+</color>";

    /// <summary>
    /// Strategy for the case where every selected entity is also post-selected. The post-selection
    /// is then the selection itself and no diff list is needed.
    /// </summary>
    public class PostSelectionSameAsSelection : IPostSelectionCountStrategy
    {
        public float? SelectionInspectorScrollPos { get; set; }

        /// <summary>
        /// Returns the same selection object in both out parameters and an empty diff list, because
        /// there is nothing to record apart from the selection.
        /// </summary>
        public void GetPostSelectionStrategyDiff(out SceneBuilder.SmartSelection selection, out SceneBuilder.SmartSelection postSelection, out List<ralveto.Project.Props5.EntityID> diffItems)
        {
            selection = treeModel.GetCurrentSelection();
            postSelection = selection;
            diffItems = new List<ralveto.Project.Props5.EntityID>();
        }

        public bool IsTooManyCustomPostSelected()
        {
            return false;
        }

        /// <summary>
        /// Restores the selection through the queue first, then marks the whole restored selection
        /// as post-selected. The order matters because PostSelectAll copies flags from whatever is
        /// selected at that moment.
        /// </summary>
        public async Task RestoreSelectionAndPostSelection_WithBlockUI(NN<SceneBuilder.SmartSelection> selection, List<ralveto.Project.Props5.EntityID> diffItems)
        {
            await HelperV5.SetSelection_WithBlockUI("RestoreSelectionAndPostSelection ", selection);
            HelperV5.PostSelectAll();
        }

        public SceneBuilder.SmartSelection TryGetPostSelection()
        {
            return treeModel.GetCurrentSelection();
        }
    }

    /// <summary>
    /// Strategy used when fewer than SELECTION_INSPECTOR_VOP_ENTITIES_COUNT entities are
    /// post-selected. The post-selected entities themselves are stored as the diff.
    /// </summary>
    public class PostSelectionLessThenLimit : IPostSelectionCountStrategy
    {
        public float? SelectionInspectorScrollPos { get; set; }

        /// <summary>
        /// diffItems receives the post-selected entities from GetSelectionFromPostSelection. The
        /// postSelection returned is an explicit list selection of those same entities.
        /// </summary>
        public void GetPostSelectionStrategyDiff(out SceneBuilder.SmartSelection selection, out SceneBuilder.SmartSelection postSelection, out List<ralveto.Project.Props5.EntityID> diffItems)
        {
            selection = treeModel.GetCurrentSelection();
            postSelection = HelperV5.GetSelectionFromPostSelection(out diffItems);
        }

        public bool IsTooManyCustomPostSelected()
        {
            return false;
        }

        /// <summary>
        /// After the selection is restored, only the stored entities are switched on as
        /// post-selected. Everything else keeps the state the restore left behind.
        /// </summary>
        public async Task RestoreSelectionAndPostSelection_WithBlockUI(NN<SceneBuilder.SmartSelection> selection, List<ralveto.Project.Props5.EntityID> diffItems)
        {
            await HelperV5.SetSelection_WithBlockUI("RestoreSelectionAndPostSelection", selection);
            HelperV5.PostSelect(diffItems, true);
        }

        public SceneBuilder.SmartSelection TryGetPostSelection()
        {
            List<ralveto.Project.Props5.EntityID> entitiesBuffer;
            return HelperV5.GetSelectionFromPostSelection(out entitiesBuffer);
        }
    }

    /// <summary>
    /// Strategy used when many entities are post-selected but fewer than the limit are selected
    /// without being post-selected. The missing ones are stored as the diff.
    /// </summary>
    public class PostSelectionDiff : IPostSelectionCountStrategy
    {
        public float? SelectionInspectorScrollPos { get; set; }

        public void GetPostSelectionStrategyDiff(out SceneBuilder.SmartSelection selection, out SceneBuilder.SmartSelection postSelection, out List<ralveto.Project.Props5.EntityID> diffItems)
        {
            selection = treeModel.GetCurrentSelection();
            // diffItems receives the selected entities that are not post-selected. postSelection
            // is the current selection with those entities added as unselected.
            postSelection = HelperV5.GetSelectionDiffPostSelection(out diffItems);
        }

        public bool IsTooManyCustomPostSelected()
        {
            return false;
        }

        /// <summary>
        /// Marks the whole restored selection as post-selected first, then clears the flag on the
        /// stored diff entities. Swapping these two calls would leave every selected entity
        /// post-selected.
        /// </summary>
        public async Task RestoreSelectionAndPostSelection_WithBlockUI(NN<SceneBuilder.SmartSelection> selection, List<ralveto.Project.Props5.EntityID> diffItems)
        {
            await HelperV5.SetSelection_WithBlockUI("RestoreSelectionAndPostSelection", selection);
            HelperV5.PostSelectAll();
            HelperV5.PostSelect(diffItems, false);
        }

        public SceneBuilder.SmartSelection TryGetPostSelection()
        {
            List<ralveto.Project.Props5.EntityID> entitiesBuffer;
            return HelperV5.GetSelectionDiffPostSelection(out entitiesBuffer);
        }
    }

    /// <summary>
    /// Fallback when both the post-selected count and the gap reach the limit. Nothing is captured,
    /// IsTooManyCustomPostSelected reports true, and restoring does nothing.
    /// </summary>
    public class PostSelectionTooMany : IPostSelectionCountStrategy
    {
        public float? SelectionInspectorScrollPos { get; set; }

        public void GetPostSelectionStrategyDiff(out SceneBuilder.SmartSelection selection, out SceneBuilder.SmartSelection postSelection, out List<ralveto.Project.Props5.EntityID> diffItems)
        {
            selection = null;
            postSelection = null;
            diffItems = new List<ralveto.Project.Props5.EntityID>();
        }

        public bool IsTooManyCustomPostSelected()
        {
            return true;
        }

        public Task RestoreSelectionAndPostSelection_WithBlockUI(NN<SceneBuilder.SmartSelection> selection, List<ralveto.Project.Props5.EntityID> diffItems)
        {
            return Task.CompletedTask;
        }

        public SceneBuilder.SmartSelection TryGetPostSelection()
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when no tree model exists. Otherwise it returns whatever path list the tree
    /// model builds for the entity.
    /// </summary>
    public static List<ralveto.Project.Props5.EntityID> GetPath(ralveto.Project.Props5.EntityID entityId)
    {
        return treeModel?.GetPath(entityId);
    }

    /// <summary>
    /// Picks the capture strategy from the two counts, tested in this order. Example with the limit
    /// of 500: 1000 selected and 1000 post-selected gives SameAsSelection; 1000 and 300 gives
    /// LessThenLimit; 1000 and 700 leaves a gap of 300 and gives Diff; 2000 and 1000 leaves a gap
    /// of 1000 and gives TooMany. It dereferences treeModel without a check, so a scene must exist.
    /// </summary>
    public static IPostSelectionCountStrategy GetPostSelectionCountStrategy()
    {
        var countSelected = treeModel.CountSelected;
        var countPostSelected = treeModel.CountPostSelected;
        if (countSelected == countPostSelected)
        {
            return new PostSelectionSameAsSelection();
        }

        if (countPostSelected < SELECTION_INSPECTOR_VOP_ENTITIES_COUNT)
        {
            return new PostSelectionLessThenLimit();
        }

        if (countSelected - countPostSelected < SELECTION_INSPECTOR_VOP_ENTITIES_COUNT)
        {
            return new PostSelectionDiff();
        }

        return new PostSelectionTooMany();
    }

    /// <summary>
    /// Copies post-selection flags from the selected range starting at 0 and spanning CountSelected
    /// entries. The copy runs inside a CollectChangedVisualState scope that is disposed when the
    /// call finishes.
    /// </summary>
    static void PostSelectAll()
    {
        using (new SceneBuilder.CollectChangedVisualState())
        {
            treeModel.SetPostSelectedFromSelected(0, treeModel.CountSelected);
        }
    }

    /// <summary>
    /// Sets every entity in diffItems to the given post-selected value, one call per item, inside a
    /// single CollectChangedVisualState scope.
    /// </summary>
    static void PostSelect(List<ralveto.Project.Props5.EntityID> diffItems, bool value)
    {
        using (new SceneBuilder.CollectChangedVisualState())
        {
            foreach(var item in diffItems)
            {
                treeModel.SetIsPostSelected(item, value);
            }
        }
    }

    /// <summary>
    /// Enqueues a tree-model operation under the given name. The operation wraps the selection in
    /// one visual operation with NONE data and adds it with preserveCurrentSelection false, so the
    /// current selection is not appended on top of it. The result is whatever the queue reports.
    /// </summary>
    public static async Task<SceneBuilder.TreeModelResult> SetSelection_WithBlockUI(string name, NN<SceneBuilder.SmartSelection> sel)
    {
        var result = await SceneOperationsQueue.Instance.EnqueueTreeModelOperation(name, () =>
        {
            var vops = SceneBuilder.VisualOperation.SafeCreate(sel.nn, SceneBuilder.VisualOpData.NONE);
            return AddVisualOperationsAsync(new List<SceneBuilder.VisualOperation>() { vops }, false);
        });
        return result;
    }

    /// <summary>
    /// Fills entitiesBuffer with the selected entities that are not post-selected, then copies the
    /// current selection with those entities added as unselected. The out list is created before
    /// the null check, so callers get an empty list rather than null when there is no tree model.
    /// </summary>
    static SceneBuilder.SmartSelection GetSelectionDiffPostSelection(out List<ralveto.Project.Props5.EntityID> entitiesBuffer)
    {
        entitiesBuffer = new List<ralveto.Project.Props5.EntityID>();

        if (treeModel == null)
            return null;

        treeModel.GetAllSelectedAndNotPostSelected(entitiesBuffer);

        return treeModel.GetCurrentSelection().Copy(addSelected: null, addUnSelected: entitiesBuffer);
    }
    
    /// <summary>
    /// Builds an explicit list selection from every post-selected entity, with mode 0 on both the
    /// condition and the smart selection. As in the diff variant, the out list is always assigned,
    /// even when the method returns null.
    /// </summary>
    static SceneBuilder.SmartSelection GetSelectionFromPostSelection(out List<ralveto.Project.Props5.EntityID> entitiesBuffer)
    {
        entitiesBuffer = new List<ralveto.Project.Props5.EntityID>();

        if (treeModel == null)
            return null;

        treeModel.GetAllPostSelected(entitiesBuffer);
        var sel = new ralveto.Project.Props5.Search.SelectionCondition(0, entitiesBuffer);
        return new SceneBuilder.SmartSelection(0, new() { sel });
    }

    /// <summary>
    /// Wraps a single entity in a one-item SelectionCondition and SmartSelection. It returns null
    /// only when no tree model exists.
    /// </summary>
    public static SceneBuilder.SmartSelection GetSelection(ralveto.Project.Props5.EntityID entity)
    {
        if (treeModel == null)
            return null;

        var sel = new ralveto.Project.Props5.Search.SelectionCondition(0, new() { entity});
        return new SceneBuilder.SmartSelection(0, new() { sel });
    }

    public static ralveto.Project.Props5.Search.Set.Token CreateConditionToken(ralveto.Project.Props5.Search.Condition condition)
    {
        return new(ralveto.Project.Props5.Search.Set.TokenEnum.Condition, condition);
    }

    /// <summary>
    /// Converts each marker search set to a SetCondition and joins them with OR. Sets that Convert
    /// cannot resolve come back as null, and JoinConditionsByOperation drops them.
    /// </summary>
    public static List<ralveto.Project.Props5.Search.Set.Token> CreateSearchSetsTokensViaOr(List<vim.MarkerSearchSet> list)
    {
        var result = HelperV5.JoinConditionsByOperation(list.Select(searhSet => HelperV5.Convert(searhSet)), ralveto.Project.Props5.Search.Set.TokenEnum.OR);
        return result;
    }

    /// <summary>
    /// Builds Search.Set tokens: the conditions joined by the given operation
    /// </summary>
    /// <returns>New List!</returns>
    public static List<ralveto.Project.Props5.Search.Set.Token> JoinConditionsByOperation(IEnumerable<ralveto.Project.Props5.Search.Condition> list, ralveto.Project.Props5.Search.Set.TokenEnum op)
    {
        // Null conditions are skipped before the operator is written, so no operator is ever left
        // dangling. Example: [A, null, B] joined with OR gives [Cond A, OR, Cond B]; an empty or
        // all-null input gives an empty list.
        var result = new List<ralveto.Project.Props5.Search.Set.Token>();

        bool isFirst = true;
        foreach (var item in list)
        {
            if (item == null)
                continue;

            if (!isFirst)
            {
                result.Add(new ralveto.Project.Props5.Search.Set.Token(op));
            }
            result.Add(new ralveto.Project.Props5.Search.Set.Token(ralveto.Project.Props5.Search.Set.TokenEnum.Condition, item));
            isFirst = false;
        }
        return result;
    }

    /// <summary>
    /// Builds one equals condition per attribute value and joins them with AND. The Set is created
    /// with prune false and Any resolution and is then applied as a selection. Attribute values
    /// without an attrib or a value are dropped by Convert, so they add no condition.
    /// </summary>
    public static void FindSameProps(List<ralveto.Project.Props5.AttribValue> list, bool expandTreeToSelection, bool showWarningIfNothingFound)
    {     
        ralveto.Project.Props5.Search.PropertyCondition.FlagsEnum flags = GetDefaultPropertyConditionFlags();
        bool isAllConditionsMustBeMatched = false;

        var conditions = HelperV5.Convert(list, flags);
        var tokens = HelperV5.JoinConditionsByOperation(conditions, ralveto.Project.Props5.Search.Set.TokenEnum.AND);
        var condition = HelperV5.GetSetConditionFromTokens(tokens, isAllConditionsMustBeMatched, ralveto.Project.Props5.Search.Set.ResolutionEnum.Any);
        HelperV5.ApplySearchToScene(condition, expandTreeToSelection, showWarningIfNothingFound);
    }

    public static ralveto.Project.Props5.Search.PropertyCondition.FlagsEnum GetDefaultPropertyConditionFlags() => default;
    /// <summary>
    /// isElementOnly true maps to FirstObject resolution; false maps to Any, the same value
    /// GetDefaultSSetResolutionFilter returns.
    /// </summary>
    public static ralveto.Project.Props5.Search.Set.ResolutionEnum GetSSetResolutionFilter(bool isElementOnly) => isElementOnly ? ralveto.Project.Props5.Search.Set.ResolutionEnum.FirstObject : ralveto.Project.Props5.Search.Set.ResolutionEnum.Any;
    public static ralveto.Project.Props5.Search.Set.ResolutionEnum GetDefaultSSetResolutionFilter() => ralveto.Project.Props5.Search.Set.ResolutionEnum.Any;

    /// <summary>
    /// Clears or sets the changed bits and leaves the others alone. Example with bit patterns:
    /// original 0101 and changed 0100 with state false gives 0001; original 0101 and changed 0010
    /// with state true gives 0111.
    /// </summary>
    public static ralveto.Project.Props5.Search.PropertyCondition.FlagsEnum ChangePropertyConditionFlagsState(ralveto.Project.Props5.Search.PropertyCondition.FlagsEnum originalFlags, ralveto.Project.Props5.Search.PropertyCondition.FlagsEnum changedFlags, bool changedFlagsState)
    {
        if (!changedFlagsState)
        {
            return originalFlags & ~changedFlags;
        }

        return originalFlags | changedFlags;
    }

    /// <summary>
    /// Fits the camera only when a tree model exists, something is selected and the tree model
    /// reports a bounding box for the selection. When nothing is selected or there is no tree
    /// model, the stopwatch's ExtInfo records why.
    /// </summary>
    public static void FocusOnCurrentSelection()
    {
        using (var stopwatch = ralveto.Utils.LogStopwatch.New("FocusOnCurrentSelection", null, true, false, 10))
        {
            if (treeModel != null && treeModel.CountSelected > 0)
            {
                if (treeModel.GetIsSelectedAABB(out Vector3 min, out Vector3 max))
                {
                    FocusOnBox(min, max);
                }
            }
            else
            {
                stopwatch.ExtInfo = "no treeModel or CountSelected=0";
            }
        }
    }

    /// <summary>
    /// The camera moves only when GetAABB returns true for the entity. treeModel is dereferenced
    /// without a null check here, unlike in FocusOnCurrentSelection.
    /// </summary>
    public static void FocusOnElement(ralveto.Project.Props5.EntityID id)
    {
        if (treeModel.GetAABB(id, out Vector3 min, out Vector3 max, true))
        {
            FocusOnBox(min, max);
        }
    }

    /// <summary>
    /// Keeps the current camera forward direction and passes the box corners to
    /// AdvancedCameraHelper to fit the view.
    /// </summary>
    public static void FocusOnBox(Vector3 min, Vector3 max)
    {
        AdvancedCameraHelper.FitCameraByAABB(aux.UnityHelpersShared.CameraTransform.forward, min, max, false);
    }

    /// <summary>
    /// Converts each attribute value in order and keeps only non-null results, so the output can be
    /// shorter than the input.
    /// </summary>
    public static List<ralveto.Project.Props5.Search.PropertyCondition> Convert(List<ralveto.Project.Props5.AttribValue> attribValues, ralveto.Project.Props5.Search.PropertyCondition.FlagsEnum flags)
    {
        var result = new List<ralveto.Project.Props5.Search.PropertyCondition>();
        for (int i = 0; i < attribValues.Count; i++)
        {
            var condition = Convert(attribValues[i], flags);
            if (condition != null)
            {
                result.Add(condition);
            }
        }
        return result;
    }

    /// <summary>
    /// Needs the attribute, its Attrib and its Value to be non-null, otherwise it returns null. The
    /// condition tests equality against a one-element value list typed from the attribute's value
    /// type.
    /// </summary>
    public static ralveto.Project.Props5.Search.PropertyCondition Convert(ralveto.Project.Props5.AttribValue attribv, ralveto.Project.Props5.Search.PropertyCondition.FlagsEnum flags)
    {
        if (attribv != null && attribv.Attrib != null && attribv.Value != null)
        {
            var category = attribv.Attrib.CategoryAsNameType;
            var property = attribv.Attrib.PropertyAsNameType;
            var data = new ralveto.Project.Props5.Search.PropertyCondition.DataType(attribv.Attrib.ValueTypeAsDataTypeEnum, new List<ralveto.Project.Props5.Value>() { attribv.Value });
            return new ralveto.Project.Props5.Search.PropertyCondition(flags, category, property, data, ralveto.Project.Props5.Search.PropertyCondition.TestEnum.equals);
        }
        return null;
    }

    /// <summary>
    /// Returns null when the condition or its Sectioncuts is null. Otherwise it builds a new
    /// SectionBoxCondition from condition.create().
    /// </summary>
    public static ralveto.Project.Props5.Search.SectionBoxCondition Duplicate(ralveto.Project.Props5.Search.SectionBoxCondition condition)
    {
        if (condition != null && condition.Sectioncuts != null)
        {
            return new ralveto.Project.Props5.Search.SectionBoxCondition(condition.create());
        }
        return null;
    }

    /// <summary>
    /// When SceneProps.Instance is missing, the node type falls back to the enum default, and the
    /// sprite is still looked up for that default type.
    /// </summary>
    public static Sprite GetIconForEntity(ralveto.Project.Props5.EntityID entityId, bool allowUnloadedLinkIcon)
    {
        var sceneProps = SceneProps.Instance;
        ralveto.db.HierarchyNodeType nodeType = sceneProps?.GetNodeType(entityId) ?? default;
        return aux.Singleton<SerializedDataHolder>.Instance.objectsTreeData.GetSprite(nodeType, entityId, allowUnloadedLinkIcon);
    }

    /// <summary>
    /// Returns null for a null set or when the API gives no SetRef for it. Otherwise the condition
    /// holds only the reference, and its set is left null to be loaded later, as
    /// FillConditionWithSetAndRef does.
    /// </summary>
    public static ralveto.Project.Props5.Search.SetCondition Convert(vim.MarkerSearchSet vimSearchSet)
    {
        if (vimSearchSet != null)
        {
            var setRef = vim.Marker.api.SearchSets.GetSetRef(vimSearchSet);
            if (setRef != null)
            {
                return new ralveto.Project.Props5.Search.SetCondition(setRef, null);
            }
        }
        return null;
    }

    public static string TryGetSearchSetDisplayName(vim.MarkerSearchSet mss, ralveto.Project.Props5.Search.SetRef setRef)
    {
        return TryGetSearchSetDisplayName(mss, setRef.Path);
    }

    /// <summary>
    /// Name priority is the marker set's Name (empty string when that Name is null), then the last
    /// path segment, then the localized "Untitled". Example: no marker set and path ["Folder",
    /// "Walls"] gives "Walls".
    /// </summary>
    public static string TryGetSearchSetDisplayName(vim.MarkerSearchSet mss, List<string> path)
    {
        string name;
        if (mss != null)
        {
            name = mss.Name ?? string.Empty;
        }
        else if (path != null && path.Count > 0)
        {
            name = path[path.Count - 1];
        }
        else
        {
            name = UserText.GetLocalizedString("Untitled");
        }
        return name;
    }

    /// <summary>
    /// Looks up the loaded marker set by GUID and falls back to the stored path when that lookup
    /// yields nothing.
    /// </summary>
    public static string GetSearchSetName(Evvirel.Clashes.SSearchSetRef clashesSetRef)
    {
        return TryGetSearchSetDisplayName(vim.Marker.api.SearchSets.GetLoaded(clashesSetRef.GUID), clashesSetRef.path);
    }

    public static string GetSearchSetName(ralveto.Project.Props5.Search.SetRef setRef)
    {
        return TryGetSearchSetDisplayName(vim.Marker.api.SearchSets.GetLoaded(setRef.GUID), setRef);
    }

    /// <summary>
    /// Produces a compact log form with a space before every token: brackets become braces,
    /// conditions become COND: plus their condition type, and operators print their enum name.
    /// Example: LeftBracket, Condition, OR, RightBracket gives " { COND:&lt;type&gt; OR }".
    /// </summary>
    public static string GetExpressionTokensLogString(List<ralveto.Project.Props5.Search.Set.Token> expression)
    {
        var sb = new StringBuilder();
        foreach (var token in expression)
        {
            sb.Append(' ');
            switch (token.Type)
            {
                case ralveto.Project.Props5.Search.Set.TokenEnum.LeftBracket:
                    sb.Append('{');
                    break;
                case ralveto.Project.Props5.Search.Set.TokenEnum.RightBracket:
                    sb.Append('}');
                    break;
                case ralveto.Project.Props5.Search.Set.TokenEnum.Condition:
                    sb.Append("COND:");
                    sb.Append(token.condition.ConditionType.ToString());
                    break;
                default:
                    sb.Append(token.Type.ToString());
                    break;
            }
        }
        return sb.ToString();
    }

    public static ralveto.Project.Props5.Search.Set GetSearchSetFromTokens(List<ralveto.Project.Props5.Search.Set.Token> tokens, bool prune, ralveto.Project.Props5.Search.Set.ResolutionEnum filter)
    {
        return new ralveto.Project.Props5.Search.Set(prune, filter, tokens);
    }

    /// <summary>
    /// Wraps the token expression in a Set and then in a SetCondition with no reference, so the
    /// condition carries the set inline rather than pointing to a stored one.
    /// </summary>
    public static ralveto.Project.Props5.Search.SetCondition GetSetConditionFromTokens(List<ralveto.Project.Props5.Search.Set.Token> expression, bool prune, ralveto.Project.Props5.Search.Set.ResolutionEnum filter)
    {
        var set = GetSearchSetFromTokens(expression, prune, filter);
        return new ralveto.Project.Props5.Search.SetCondition(null, set);
    }

    /// <summary>
    /// Three outcomes. With a property whose operation needs no value, or that has at least one
    /// value, the result is a full condition. With a property but no values where one is required,
    /// the property name is left null and only the data type is kept. Without a property, only the
    /// category is tested. data.Operation is dereferenced in the first test whenever Property is
    /// set, so it must not be null then.
    /// </summary>
    public static ralveto.Project.Props5.Search.PropertyCondition CreatePropertyCondition(PropertyConditionData data, ralveto.Project.Props5.Search.PropertyCondition.FlagsEnum flags)
    {
        var category = data.Category?.NameType;
        var property = data.Property?.ToNameType();
        var test = data.Operation?.Test ?? default;

        if (data.Property != null && (!data.Operation.SupportsValue || data.Values != null && data.Values.Count > 0))
        {
            var values = data.Values?.Select(x => x.Value).ToList();
            var dataType = new ralveto.Project.Props5.Search.PropertyCondition.DataType(GetDataType(data.Property.ValueType), values);
            return new ralveto.Project.Props5.Search.PropertyCondition(flags, category, property, dataType, test);
        }

        if (data.Property != null)
        {
            var type = GetDataType(data.Property.ValueType);
            return new ralveto.Project.Props5.Search.PropertyCondition(flags, category, null, new ralveto.Project.Props5.Search.PropertyCondition.DataType(type, null), test);
        }

        return new ralveto.Project.Props5.Search.PropertyCondition(flags, category, null, null, test);
    }

    public static string GetCaption(this ralveto.db.AttribBase.ValueType valueType)
    {
        return GetCaption(GetDataType(valueType));
    }

    /// <summary>
    /// Maps a data type to its localized caption. None gets UserText.None, and any value not listed
    /// gets an empty string.
    /// </summary>
    public static string GetCaption(this ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum dataType)
    {
        switch (dataType)
        {
            case ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Double: return UserText.PropertyDataTypeDouble;
            case ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Bool: return UserText.PropertyDataTypeBool;
            case ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.DisplayString: return UserText.PropertyDataTypeDisplayString;
            case ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Time: return UserText.PropertyDataTypeTime;
            case ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Linear: return UserText.PropertyDataTypeLinear;
            case ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Angle: return UserText.PropertyDataTypeAngle;
            case ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Area: return UserText.PropertyDataTypeArea;
            case ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Volume: return UserText.PropertyDataTypeVolume;
            case ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Long: return UserText.PropertyDataTypeLong;
            case ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.None: return UserText.None;
            default: return string.Empty;
        }
    }

    /// <summary>
    /// Both String and DisplayString map to DisplayString, so the two value types cannot be told
    /// apart after conversion. Unlisted value types map to None.
    /// </summary>
    private static ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum GetDataType(ralveto.db.AttribBase.ValueType valueType)
    {
        switch (valueType)
        {
            case ralveto.db.AttribBase.ValueType.Bool: return ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Bool;
            case ralveto.db.AttribBase.ValueType.Double: return ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Double;
            case ralveto.db.AttribBase.ValueType.Linear: return ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Linear;
            case ralveto.db.AttribBase.ValueType.Angle: return ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Angle;
            case ralveto.db.AttribBase.ValueType.Area: return ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Area;
            case ralveto.db.AttribBase.ValueType.Volume: return ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Volume;
            case ralveto.db.AttribBase.ValueType.Time: return ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Time;
            case ralveto.db.AttribBase.ValueType.Long: return ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.Long;
            case ralveto.db.AttribBase.ValueType.DisplayString: return ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.DisplayString;
            case ralveto.db.AttribBase.ValueType.String: return ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.DisplayString;
            default: return ralveto.Project.Props5.Search.PropertyCondition.DataType.TypeEnum.None;
        }
    }

    /// <summary>
    /// Builds a condition that tests for the attribute in the node-type attribute category, with no
    /// property name or value. It wraps that condition in a Below-mode smart selection and pairs it
    /// with an opaque white color operation.
    /// </summary>
    public static VOP GetColorAllWhiteVOP()
    {
        var flags = GetDefaultPropertyConditionFlags();
        var categoryName = ralveto.db.EntityAttributes.EvvirelNodeTypeAttrib.CategoryAsNameType;
        const ralveto.Project.Props5.Search.PropertyCondition.TestEnum operatorStr = ralveto.Project.Props5.Search.PropertyCondition.TestEnum.attrib;
        var condition = new ralveto.Project.Props5.Search.PropertyCondition(flags, categoryName, null, null, operatorStr);

        var token = new ralveto.Project.Props5.Search.Set.Token(ralveto.Project.Props5.Search.Set.TokenEnum.Condition, condition);
        List<ralveto.Project.Props5.Search.Set.Token> tokens = new List<ralveto.Project.Props5.Search.Set.Token>() { token };

        const ralveto.Project.Props5.Search.Set.ResolutionEnum resolutionFilter = ralveto.Project.Props5.Search.Set.ResolutionEnum.Any;
        var SSet = HelperV5.GetSetConditionFromTokens(tokens, false, resolutionFilter);

        const ralveto.Project.Props5.Search.SmartSelectionCondition.ModeEnum mode = ralveto.Project.Props5.Search.SmartSelectionCondition.ModeEnum.Below;
        var smartSelection = new SceneBuilder.SmartSelection(mode, new() { SSet });

        var VOperation_data = VOP_data.CreateColor(new Color32(255, 255, 255, 255));
        return VOP.SafeCreate(smartSelection, VOperation_data);
    }

    /// <summary>
    /// async void, so callers cannot await it and learn the outcome only through the callback. The
    /// selection is queued first. After that the tree is optionally expanded, and the callback
    /// receives SelectionFailed, NoItemsFound or Ok. With no tree model the callback gets
    /// NoTreeModel. An empty selection raises the information message only when
    /// showWarningIfNothingFound is set, and the extra caption is appended to it.
    /// </summary>
    public static async void ApplySearchToScene(ralveto.Project.Props5.Search.Condition condition, bool expandTreeToSelection, bool showWarningIfNothingFound, Action<ObjectsSearchResult> callback = null, string additionalNothingFoundedCaption = "")
    {

        if (treeModel != null)
        {
            var taskResult = await SceneOperationsQueue.Instance.EnqueueTreeModelOperation("ApplySearchToScene", () => treeModel?.SetIsSelectedAsync(condition));
            if (taskResult != SceneBuilder.TreeModelResult.OK)
            {
                aux.Trace.Error(string.Format(UserText.GetLocalizedString("Selection operation failed: {0}"), taskResult));
                callback?.Invoke(ObjectsSearchResult.SelectionFailed);
                return;
            }

            if (expandTreeToSelection)
            {
                aux.SingletonShared<IPlatformSpecific>.Instance.ObjectsTree_ExpandToCurrentSelection();
            }

            // treeModel is read again after the await, because the property can become null while
            // the queued operation runs; a null tree model then counts as zero selected.
            if ((treeModel?.CountSelected ?? 0) == 0)
            {
                if (showWarningIfNothingFound)
                {
                    Trace.Information(UserText.NoItemsFoundOnCurrentSearchConditions + additionalNothingFoundedCaption);
                }
                callback?.Invoke(ObjectsSearchResult.NoItemsFound);
            }
            else
            {
                callback?.Invoke(ObjectsSearchResult.Ok);
            }
        }
        else
        {
            Debug.LogError("Exception : ApplySearchToScene scene not laoded");
            callback?.Invoke(ObjectsSearchResult.NoTreeModel);
        }
    }

    /// <summary>
    /// Two result codes collapse into one connectivity caption. Any other code prints its name,
    /// plus ": " and UserInfo when UserInfo is not empty. The final format also includes the set
    /// name when it has one. mss must not be null, because its Name is read unconditionally.
    /// </summary>
    public static string GetSearchSetLoadErrorCaption(vim.MarkerSearchSet mss, amazon.lib.ResultInfo resultInfo)
    {
        string resultCaptionShort;
        switch (resultInfo.res)
        {
            case amazon.lib.Result.WebRequestError:
            case amazon.lib.Result.Unauthorized: resultCaptionShort = UserText.CheckYourInternetConnection; break;
            default:
                {
                    if (string.IsNullOrEmpty(resultInfo.UserInfo))
                    {
                        resultCaptionShort = resultInfo.res.ToString();
                    }
                    else
                    {
                        resultCaptionShort = $"{resultInfo.res}: {resultInfo.UserInfo}";
                    }
                    break;
                }
        }

        var ss_name = mss.Name;
        var resultCaprion = string.IsNullOrEmpty(ss_name) ? string.Format(UserText.FailedToLoadSearchSetReasonFormat, resultCaptionShort) : string.Format(UserText.FailedToLoadSearchSetNameReasonFormat, ss_name, resultCaptionShort);
        return resultCaprion;
    }

    /// <summary>
    /// Unselecting and the queued clash selection both happen inside one CollectChangedVisualState
    /// scope, which stays open across the await and is disposed after it. The tree is expanded only
    /// on OK; any other result is logged and still returned.
    /// </summary>
    public static async Task<SceneBuilder.TreeModelResult> SelectClashesAndExpandToSelectionAsync(vim.Marker clash, int? index)
    {
        SceneBuilder.TreeModelResult taskResult;
        using (new SceneBuilder.CollectChangedVisualState())
        {
            treeModel?.UnSelectedAll();
            taskResult = await SceneOperationsQueue.Instance.EnqueueTreeModelOperation("Select clashes", () => treeModel?.SetIsSelectedClashAsync(clash, index));
        }
        if (taskResult == SceneBuilder.TreeModelResult.OK)
        {
            aux.SingletonShared<IPlatformSpecific>.Instance.ObjectsTree_ExpandToCurrentSelection();
        }
        else
        {
            Debug.LogError($"SelectClashesAndExpandToSelection: {taskResult}");
        }

        return taskResult;
    }

    public static bool UseTabletSetting
    {
        get
        {
            return RuntimePropertiesShared.IsTablet.Value;
        }
    }

    /// <summary>
    /// Checkboxes are tied directly to the tablet setting; there is no separate switch for them.
    /// </summary>
    public static bool IsCheckboxesRequired
    {
        get { return UseTabletSetting; }
    }

    public static int UIElementHeight
    {
        get
        {
            if (UseTabletSetting)
            {
                return ALWAYS_BIG_ELEM_HEIGHT;
            }

            return STANDALONE_ELEM_HEIGHT;
        }
    }

    /// <summary>
    /// async void wrapper: it enqueues AddVisualOperationsAsync and logs a non-OK result. The
    /// optional extra task is still invoked and awaited after a failure, because nothing returns
    /// early.
    /// </summary>
    public static async void AddVisualOperationsAsync_WithBlockerUI(List<SceneBuilder.VisualOperation> vops, bool preserveCurrentSelection, Func<Task> extraTask_WithBlockerUI = null)
    {
        var taskResult = await SceneOperationsQueue.Instance.EnqueueTreeModelOperation("AddVisualOperations", () => AddVisualOperationsAsync(vops, preserveCurrentSelection));
        if (taskResult != SceneBuilder.TreeModelResult.OK)
        {
            Debug.LogError($"Can't add visual operation. Error: {taskResult}");
        }

        Task task = extraTask_WithBlockerUI?.Invoke();
        if (task != null)
        {
            await task;
        }
    }

    /// <summary>
    /// With preserveCurrentSelection, the list is first replaced by a copy whose None operations
    /// are removed and whose current selection is appended as a None operation at the end. With no
    /// tree model the method reports OK without doing anything.
    /// </summary>
    public static async Task<SceneBuilder.TreeModelResult> AddVisualOperationsAsync(List<SceneBuilder.VisualOperation> vops, bool preserveCurrentSelection)
    {
        if (treeModel != null)
        {
            if (preserveCurrentSelection)
            {
                vops = PreserveCurrentSelection(vops);
            }
            IsRunningPreserveSelectionVisualOperation = preserveCurrentSelection;
            var res = await treeModel.AddVisualOperationsAsync(vops);
            IsRunningPreserveSelectionVisualOperation = false;
            return res;
        }
        return SceneBuilder.TreeModelResult.OK;
    }

    /// <summary>
    /// The current visual operations are read before enqueuing, so the queued call applies that
    /// snapshot even if the tree model's list changes while it waits in the queue.
    /// </summary>
    public static async Task<SceneBuilder.TreeModelResult> ReapplyCurrentVisualOperationsAsync_WithBlockerUI(bool isIssue = false, bool preserveCurrentSelection = true)
    {
        if (treeModel == null)
            return SceneBuilder.TreeModelResult.OK; // Too early

        var currentVisualOperations = treeModel.GetVisualOperations();

        return await SceneOperationsQueue.Instance.EnqueueThreadingOperation("SetVisualOperationsAsync_WithBlockerUI", (CancellationToken cancelToken) => SetVisualOperationsAsync(isIssue, cancelToken, currentVisualOperations, preserveCurrentSelection));
    }

    public static SceneBuilder.VisualOperation GetIsolateOperationFromCurrentVisualOperations()
    {
        var visualOperations = treeModel?.GetVisualOperations();
        return visualOperations?.LastOrDefault(x => IsolateHelper.IsAlwaysIsolationOperation(x.Op));
    }

    /// <summary>
    /// A null or empty list gives null, and a single operation is returned as it is, with no set
    /// loading. For two or more operations, referenced sets are loaded first, then the selections
    /// are joined with OR for Combine, or as Below-mode copies joined with AND for Intersect or any
    /// other value. The operation type and color come from the last operation that is not Unhide.
    /// Example: [Isolate A, Isolate B, Unhide C] with Combine gives A OR B OR C with Isolate and
    /// B's color.
    /// </summary>
    public static async Task<SceneBuilder.VisualOperation> CombineIsolateOperations(List<SceneBuilder.VisualOperation> isolateOperations, MergeVOPSStrategyEnum strategy, CancellationToken token)
    {
        if (isolateOperations is not { Count: > 0 })
            return null;

        if (isolateOperations.Count == 1)
            return isolateOperations[0];

        await FillConditionWithSetAndRef(isolateOperations, token);

        var tokens = strategy switch
        {
            MergeVOPSStrategyEnum.Combine => CreateTokensForConditionOperation(isolateOperations),
            MergeVOPSStrategyEnum.Intersect => CreateTokensForIntersectOperation(isolateOperations),
            _ => CreateTokensForIntersectOperation(isolateOperations),
        };

        var set = new ralveto.Project.Props5.Search.Set(false, 0, tokens);
        var setCondition = new ralveto.Project.Props5.Search.SetCondition(null, set);
        var smartSelection = new SceneBuilder.SmartSelection(0, new() { setCondition });

        var lastNotShowOperation = isolateOperations.Last(operation => operation.Op != VOP_op.Unhide);
        return VOP.UnsafeCreate(lastNotShowOperation.Op, smartSelection, lastNotShowOperation.Color);
    }

    /// <summary>
    /// Alternates condition and OR tokens. n operations give 2n-1 tokens, which is the initial
    /// capacity. Example: 3 operations give 5 tokens.
    /// </summary>
    private static List<ralveto.Project.Props5.Search.Set.Token> CreateTokensForConditionOperation(List<SceneBuilder.VisualOperation> operations)
    {
        var tokens = new List<ralveto.Project.Props5.Search.Set.Token>(operations.Count * 2 - 1);
        tokens.Add(new ralveto.Project.Props5.Search.Set.Token(ralveto.Project.Props5.Search.Set.TokenEnum.Condition, operations[0].Selection));
        for (var i = 1; i < operations.Count; i++)
        {
            var operation = operations[i];
            tokens.Add(new ralveto.Project.Props5.Search.Set.Token(ralveto.Project.Props5.Search.Set.TokenEnum.OR));
            tokens.Add(new ralveto.Project.Props5.Search.Set.Token(ralveto.Project.Props5.Search.Set.TokenEnum.Condition, operation.Selection));
        }
        return tokens;
    }

    /// <summary>
    /// Same layout as the OR builder, but with AND between the conditions. Each selection is
    /// rewrapped in Below mode and shares the original Items list.
    /// </summary>
    private static List<ralveto.Project.Props5.Search.Set.Token> CreateTokensForIntersectOperation(List<SceneBuilder.VisualOperation> operations)
    {
        SceneBuilder.SmartSelection ConvertToBelowCondition(SceneBuilder.SmartSelection selection)
        {
            return new SceneBuilder.SmartSelection(ralveto.Project.Props5.Search.SmartSelectionCondition.ModeEnum.Below, selection.Items);
        }

        var tokens = new List<ralveto.Project.Props5.Search.Set.Token>(capacity: operations.Count * 2 - 1);
        tokens.Add(new ralveto.Project.Props5.Search.Set.Token(ralveto.Project.Props5.Search.Set.TokenEnum.Condition, ConvertToBelowCondition(operations[0].Selection)));
        for (var i = 1; i < operations.Count; i++)
        {
            var operation = operations[i];
            tokens.Add(new ralveto.Project.Props5.Search.Set.Token(ralveto.Project.Props5.Search.Set.TokenEnum.AND));
            tokens.Add(new ralveto.Project.Props5.Search.Set.Token(ralveto.Project.Props5.Search.Set.TokenEnum.Condition, ConvertToBelowCondition(operation.Selection)));
        }

        return tokens;
    }

    public static async Task<SceneBuilder.TreeModelResult> SetVisualOperationsAsync_WithBlockerUI(bool isIssue, List<VOP> vops, bool preserveCurrentSelection = true)
    {
        return await SceneOperationsQueue.Instance.EnqueueThreadingOperation(
                "SetVisualOperationsAsync_WithBlockerUI",
                (CancellationToken cancelToken) => SetVisualOperationsAsync(isIssue, cancelToken, vops, preserveCurrentSelection));
    }

    /// <summary>
    /// Applies the list through the tree model with a token linked to the queue's cancellation
    /// token and no timeout. The preserve flag is raised only for the duration of that await. The
    /// linked token is disposed by the using block after the await completes. With no tree model
    /// the result is OK.
    /// </summary>
    public static async Task<SceneBuilder.TreeModelResult> SetVisualOperationsAsync(bool isIssue, CancellationToken cancelTokenParam, List<VOP> vops, bool preserveCurrentSelection)
    {
        SceneBuilder.TreeModelResult result;
        if (treeModel != null)
        {
            if (preserveCurrentSelection)
            {
                vops = PreserveCurrentSelection(vops);
            }

            using (var cancelToken = CreateAndLinkTreeModelCancelToken(cancelTokenParam))
            {
                IsRunningPreserveSelectionVisualOperation = preserveCurrentSelection;
                var res = await SetVisualOperationsAsync(isIssue, vops, cancelToken, 0.0);
                IsRunningPreserveSelectionVisualOperation = false;

                return res;
            }
        }
        else
        {
            result = SceneBuilder.TreeModelResult.OK; // Too early
        }

        return result;
    }

    /// <summary>
    /// Passes straight through to the tree model with the optional cancel token and timeout. When
    /// treeModel is null the returned task itself is null.
    /// </summary>
    public static Task<SceneBuilder.TreeModelResult> SetVisualOperationsAsync(bool isIssue, List<VOP> vops, SceneBuilder.TreeModelCancelToken token = null, double timeout_sec = 0.0)
    {
        return treeModel?.SetVisualOperationsAsync(vops, token, timeout_sec);
    }

    public static SceneBuilder.TreeModelCancelTokenLinked CreateAndLinkTreeModelCancelToken(CancellationToken cancelTokenParam)
    {
        return new SceneBuilder.TreeModelCancelTokenLinked(cancelTokenParam);
    }

    /// <summary>
    /// The pattern match binds a local treeModel that hides the static property, so the same
    /// instance is used throughout. The isolation is moved to the front of the current operations,
    /// and the list is applied without preserving the selection.
    /// </summary>
    public static async Task<SceneBuilder.TreeModelResult> ReplaceIsolationAndApply(bool isIssueVisuals, SceneBuilder.VisualOperation isolationOP)
    {
        if (SceneBuilder.Instance?.TreeModel is not { } treeModel)
        {
            return SceneBuilder.TreeModelResult.OK;
        }

        var vops = treeModel.GetVisualOperations() ?? new();
        RemoveIsolationAndPlaceAsFirst(isolationOP, vops);
        var result = await SetVisualOperationsAsync(isIssueVisuals, vops);
        return result;
    }

    /// <summary>
    /// Every Isolate and IsolateInTransparency entry is removed first, so at most one isolation
    /// remains, at index 0. A null isolationOP simply strips isolation.
    /// </summary>
    public static void RemoveIsolationAndPlaceAsFirst(VOP isolationOP, List<VOP> vops)
    {
        RemoveIsolateOperations(vops);

        if (isolationOP != null)
        {
            vops?.Insert(0, isolationOP);
        }
    }

    /// <summary>
    /// Scans from the end to find the last isolate operation. With none found, Add does nothing,
    /// while AddOrCreate and OverrideOrCreate insert a new operation at the front. When one is
    /// found, every isolate operation is removed and a single replacement is inserted at index 0.
    /// OverrideOrCreate keeps only the new selection; the other strategies OR the existing
    /// selection with the new one. A null selection leaves vops untouched.
    /// </summary>
    public static async Task MergeSelectionWithIsolateOperation(List<VOP> vops, SceneBuilder.SmartSelection selection, VisualOperationMergeStrategy mergeStrategy, CancellationToken cancel, VOP_op? overrideOperationType = default)
    {
        if (selection == null)
            return;

        VOP existingIsolateOperation = null;
        for (var i = vops.Count - 1; i >= 0; i--)
        {
            var operation = vops[i];
            var operationType = operation.Op;
            if (operationType is VOP_op.Isolate or VOP_op.IsolateInTransparency)
            {
                existingIsolateOperation = vops[i];
                break;
            }
        }

        if (existingIsolateOperation == null)
        {
            if (mergeStrategy is VisualOperationMergeStrategy.AddOrCreate or VisualOperationMergeStrategy.OverrideOrCreate)
            {
                // just insert a new
                var operation = VOP.SafeCreate(selection, getOperationData());
                vops.Insert(0, operation);
            }
            return;
        }

        // create merged selection
        RemoveIsolateOperations(vops);
        var newSelection = await getSelection();
        var finalOperation = VOP.SafeCreate(newSelection, getOperationData());
        vops.Insert(0, finalOperation);

        // The operation type is the override if one is given, otherwise the existing isolate's
        // type, otherwise Isolate. IsolateInTransparency always gets the T_75 transparency level;
        // every other type gets parameterless data.
        SceneBuilder.VisualOpData getOperationData()
        {
            VOP_op operationType;
            if (overrideOperationType.HasValue)
                operationType = overrideOperationType.Value;
            else if (existingIsolateOperation == null)
                operationType = VOP_op.Isolate;
            else
                operationType = existingIsolateOperation.Op;

            if (operationType == VOP_op.IsolateInTransparency)
            {
                return VOP_data.CreateIsolateInTransparency(TransparencyV5.Level.T_75);
            }

            return VOP_data.CreateParametless(operationType);
        }

        // The existing isolate's referenced sets are loaded before its selection is placed in the
        // OR expression, so the merged Set holds loaded sets rather than bare references.
        async Task<SceneBuilder.SmartSelection> getSelection()
        {
            if (mergeStrategy == VisualOperationMergeStrategy.OverrideOrCreate)
                return selection;

            // merge
            var newTokens = new List<ralveto.Project.Props5.Search.Set.Token>();

            await FillConditionWithSetAndRef(existingIsolateOperation, cancel);
            newTokens.Add(new ralveto.Project.Props5.Search.Set.Token(ralveto.Project.Props5.Search.Set.TokenEnum.Condition, existingIsolateOperation.Selection));
            newTokens.Add(new ralveto.Project.Props5.Search.Set.Token(ralveto.Project.Props5.Search.Set.TokenEnum.OR));
            newTokens.Add(new ralveto.Project.Props5.Search.Set.Token(ralveto.Project.Props5.Search.Set.TokenEnum.Condition, selection));

            var set = new ralveto.Project.Props5.Search.Set(false, 0, newTokens);
            var setCondition = new ralveto.Project.Props5.Search.SetCondition(null, set);
            return new SceneBuilder.SmartSelection(0, new() { setCondition });
        }
    }

    /// <summary>
    /// Mirror of RemoveIsolationAndPlaceAsFirst, except the single isolation is appended at the
    /// end.
    /// </summary>
    public static void RemoveIsolationAndPlaceAsLast(VOP isolationOP, List<VOP> vops)
    {
        RemoveIsolateOperations(vops);

        if (isolationOP != null)
        {
            vops?.Add(isolationOP);
        }
    }

    public static void RemoveIsolateOperations(List<VOP> vops)
    {
        vops?.RemoveAll(v => v.Op == VOP_op.Isolate || v.Op == VOP_op.IsolateInTransparency);
    }

    /// <summary>
    /// Removes the entries whose Op is VOP_op.None; these are the operations that
    /// PreserveCurrentSelection appends.
    /// </summary>
    public static void RemoveSelectOperations(List<VOP> vops)
    {
        vops?.RemoveAll(v => v.Op == VOP_op.None);
    }

    /// <summary>
    /// Does not change vops
    /// </summary>
    public static List<VOP> PreserveCurrentSelection(List<VOP> vops)
    {
        // Drops existing None operations, then appends one None operation for the current
        // selection at the end, so repeated calls never stack several of them. The Where/ToList
        // copy leaves the caller's list unchanged. A null input gives null, and with no tree model
        // the selection is not appended.
        if (vops != null)
        {
            var result = vops.Where(v => v.Op != VOP_op.None).ToList();
            if (treeModel != null)
            {
                var currentSelection = treeModel.GetCurrentSelection();
                result.Add(VOP.CreateNone(currentSelection));
            }
            return result;
        }

        return null;
    }

    /// <summary>
    /// Lists to place before and after a main operation list.
    /// CombineVisualOperationsIntoOneNotNullList concatenates them; either list may be null.
    /// </summary>
    public class ExtraVOPs
    {
        public List<VOP> before;
        public List<VOP> after;

        public ExtraVOPs(List<VOP> before, List<VOP> after)
        {
            this.before = before;
            this.after = after;
        }
    }


    /// <summary>
    /// Intersect is also what CombineIsolateOperations uses for any value outside these two.
    /// </summary>
    public enum MergeVOPSStrategyEnum
    {
        Combine,
        Intersect
    }

    /// <summary>
    /// Read by MergeSelectionWithIsolateOperation. Add merges only into an existing isolate.
    /// AddOrCreate merges or inserts. OverrideOrCreate replaces or inserts.
    /// </summary>
    public enum VisualOperationMergeStrategy
    {
        Add,
        AddOrCreate,
        OverrideOrCreate
    }

    /// <summary>
    /// Captures and later restores the selection together with its post-selection.
    /// GetPostSelectionCountStrategy picks the implementation from the selected and post-selected
    /// counts.
    /// </summary>
    public interface IPostSelectionCountStrategy
    {
        public float? SelectionInspectorScrollPos { get; set; }
        void GetPostSelectionStrategyDiff(out SceneBuilder.SmartSelection selection, out SceneBuilder.SmartSelection postSelection, out List<ralveto.Project.Props5.EntityID> diffItems);
        bool IsTooManyCustomPostSelected();
        Task RestoreSelectionAndPostSelection_WithBlockUI(NN<SceneBuilder.SmartSelection> selection, List<ralveto.Project.Props5.EntityID> diffItems);
        SceneBuilder.SmartSelection TryGetPostSelection();
    }

    public enum AmountEnum
    {
        All,
        Any,
        None
    }

    /// <summary>
    /// Loads the sets one operation at a time, awaiting each before the next starts.
    /// </summary>
    private static async Task FillConditionWithSetAndRef(List<VOP> operations, CancellationToken token)
    {
        foreach (var item in operations)
        {
            await FillConditionWithSetAndRef(item, token);
        }
    }

    /// <summary>
    /// Only Set conditions that have a reference but no loaded set are touched. The loaded set is
    /// stored into the existing condition object, so every holder of that selection sees the
    /// change.
    /// </summary>
    private static async Task FillConditionWithSetAndRef(VOP operation, CancellationToken token)
    {
        foreach (var c in operation.Selection.Items)
        {
            if (c.ConditionType == ralveto.Project.Props5.Search.ConditionEnum.Set && c is ralveto.Project.Props5.Search.SetCondition sc && sc.set == null && sc.Ref != null)
            {
                var set = await DataBridge.LoadSetBySetRefAsync(sc.Ref, token);
                sc.SetSet(set);
            }
        }
    }

    /// <summary>
    /// First asks the scene to restore the clash group entities, then collects entities from one
    /// item when the pair index is in range, or from every item otherwise. The rclash data is
    /// checked before the clash data. Cancellation during a full loop, or the absence of both,
    /// returns null. Duplicates are removed at the end. Example: 3 rclash items with pair index 1
    /// read only item 1. If SceneBuilder.Handle is null, the rclash branches add nothing and the
    /// result is an empty list.
    /// </summary>
    public static async Task<List<ralveto.Project.Props5.EntityID>> GetEntitiesFromClash(vim.Marker clashData, ClashPair? clashPair, CancellationToken cancelToken)
    {
        if (SceneBuilder.Instance != null)
        {
            await SceneBuilder.Instance.TreeModelSwitchback.RestoreClashGroupEntities(clashData);
        }

        List<ralveto.Project.Props5.EntityID> response = new();

        if (clashPair is { } clashPairRef && clashData?.rclash != null && clashPairRef.index >= 0 && clashPairRef.index < clashData.rclash.Items.Count)
        {
            if (SceneBuilder.Handle != null)
            {
                AddRClashItemEntities(clashData.rclash.Items[clashPairRef.index]);
            }
        }
        else if (clashData?.rclash != null)
        {
            if (SceneBuilder.Handle != null)
            {
                foreach (var item in clashData.rclash.Items)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        return null;
                    }

                    AddRClashItemEntities(item);
                }
            }
        }
        else if (clashPair is { } clashPair1 && clashData?.clash != null && clashPair1.index >= 0 && clashPair1.index < clashData.clash.Items.Count)
        {
            AddClashItemEntities(clashData.clash.Items[clashPair1.index]);
        }
        else if (clashData?.clash != null)
        {
            foreach (var item in clashData.clash.Items)
            {
                if (cancelToken.IsCancellationRequested)
                {
                    return null;
                }

                AddClashItemEntities(item);
            }
        }
        else
        {
            return null;
        }

        var unique_response = response.Distinct().ToList();
        return unique_response;

        // Each rclash item is queried twice, with false and then true, through FirstObject or
        // Geometry depending on IsCollideAsFirstObject. Both calls append into the shared response
        // list.
        void AddRClashItemEntities(vim.Marker.RClashItem item)
        {
            if (item.IsCollideAsFirstObject)
            {
                SceneBuilder.Handle.FirstObject(item, false, response);
                SceneBuilder.Handle.FirstObject(item, true, response);
            }
            else
            {
                SceneBuilder.Handle.Geometry(item, false, response);
                SceneBuilder.Handle.Geometry(item, true, response);
            }
        }

        // Appends whichever of the two cached entity lists are present; a missing cache is
        // skipped.
        void AddClashItemEntities(vim.Marker.ClashItem item)
        {
            if (item.cache0 != null)
            {
                response.AddRange(item.cache0);
            }
            if (item.cache1 != null)
            {
                response.AddRange(item.cache1);
            }
        }
    }

    /// <summary>
    /// Returns a Hide operation over every unloaded head found from the root, or null when every
    /// head is loaded, so callers can skip adding it.
    /// </summary>
    public static SceneBuilder.VisualOperation GetVisualOperationToHideNotLoadedHeads()
    {
        var unloadedHeads = new List<ralveto.Project.Props5.EntityID>();
        CollectUnloadedChilds(ralveto.Project.Props5.EntityID.Empty, unloadedHeads);
        if (unloadedHeads.Count > 0)
        {
            var selection = new ralveto.Project.Props5.Search.SelectionCondition(0, unloadedHeads);
            var condition = new SceneBuilder.SmartSelection(0, new() { selection });
            var opData = VOP_data.CreateParametless(VOP_op.Hide);
            return VOP.SafeCreate(condition, opData);
        }

        return null;
    }

    /// <summary>
    /// Entity Empty is detected by comparing hash codes; at Empty the method only recurses into its
    /// children. An unloaded head is recorded without descending further. A loaded head that is not
    /// lowest is searched deeper. Non-head entities add nothing.
    /// </summary>
    private static void CollectUnloadedChilds(ralveto.Project.Props5.EntityID entity, List<ralveto.Project.Props5.EntityID> list)
    {
        var sceneProps = SceneProps.Instance;
        if (entity.GetHashCode() == ralveto.Project.Props5.EntityID.Empty.GetHashCode())
        {
            foreach (var child in sceneProps.GetChildren(entity))
            {
                CollectUnloadedChilds(child, list);
            }
        }
        else if (sceneProps.IsHead(entity))
        {
            if (!sceneProps.IsHeadLoaded(entity))
            {
                list.Add(entity);
            }
            else
            {
                if (!sceneProps.IsLowestHead(entity))
                {
                    foreach (var child in sceneProps.GetChildren(entity))
                    {
                        CollectUnloadedChilds(child, list);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The storage is cleared first, so it is empty even on the early return when no scene exists.
    /// </summary>
    public static void SaveLoadedLinks(HashSet<ralveto.Project.Props5.EntityID> storage)
    {
        storage.Clear();

        if (SceneBuilder.Instance == null)
        {
            return;
        }

        var sceneProps = SceneProps.Instance;
        if (sceneProps != null)
        {
            foreach (var lowestHead in GetAllLowestHeads())
            {
                if (sceneProps.IsHeadLoaded(lowestHead))
                {
                    storage.Add(lowestHead);
                }
            }
        }
    }

    /// <summary>
    /// Flags exactly the lowest heads contained in storage, and every other lowest head off.
    /// Finalizing then derives each parent head's flag from its children.
    /// </summary>
    public static void SetHeadsToLoad(HashSet<ralveto.Project.Props5.EntityID> storage)
    {
        if (treeModel != null)
        {
            treeModel.ClearSelectedHeads();
            foreach (var lowestHead in GetAllLowestHeads())
            {
                treeModel.SetIsSelectedHead(lowestHead, storage.Contains(lowestHead));
            }
            FinalizeHeadAndChildsSelection(roots: null);
        }
    }

    public static void PrepareAllHeadsToBeLoaded()
    {
        if (treeModel != null)
        {
            treeModel.ClearSelectedHeads();
            foreach (var lowestHead in GetAllLowestHeads())
            {
                treeModel.SetIsSelectedHead(lowestHead, true);
            }
            FinalizeHeadAndChildsSelection(roots: null);
        }
    }

    public static void PrepareAllHeadsToBeUnloaded()
    {
        if (treeModel != null)
        {
            treeModel.ClearSelectedHeads();
            foreach (var lowestHead in GetAllLowestHeads())
            {
                treeModel.SetIsSelectedHead(lowestHead, false);
            }
            FinalizeHeadAndChildsSelection(roots: null);
        }
    }

    /// <summary>
    /// When the saved state says every head was loaded, every lowest head is flagged. Otherwise
    /// each lowest head takes its own saved loaded state.
    /// </summary>
    public static void RestoreAllHeadsLoadState()
    {
        if (treeModel != null)
        {
            treeModel.ClearSelectedHeads();
            var lowestHeads = GetAllLowestHeads();
            var isAllHeadsLoaded = treeModel.Saved_IsAllHeadsLoaded();
            foreach (var lowestHead in lowestHeads)
            {
                treeModel.SetIsSelectedHead(lowestHead, isAllHeadsLoaded || treeModel.Saved_IsHeadLoaded(lowestHead));
            }
            FinalizeHeadAndChildsSelection(roots: null);
        }
    }

    /// <summary>
    /// Attention!!! This function calls Scene3DHelperShared.Reload3dScene!
    /// </summary>
    public static void ReloadLinksByLowestLinksState(HashSet<ralveto.Project.Props5.EntityID> lowestLoadedHeads, bool addToUndoRedo, Action finishCallback)
    {
        if (treeModel != null)
        {
            treeModel.ClearSelectedHeads();
            foreach (var entity in GetAllLowestHeads())
            {
                var newState = lowestLoadedHeads?.Contains(entity) ?? false;
                treeModel.SetIsSelectedHead(entity, newState);
            }
            FinalizeHeadAndChildsSelection(roots: null);

            Scene3DHelperShared.Reload3dScene(addToUndoRedo, finishCallback);
        }
        else
        {
            if (finishCallback != null)
            {
                finishCallback();
            }
        }
    }

    /// <summary>
    /// Records which links are already loaded into the given set before flagging every head, so a
    /// set filled this way can later go to RestoreModelsLoadedStateAsync. After the scene load, app
    /// cancellation returns UserCancel and skips the link dispatch and the final progress report.
    /// </summary>
    public static async Task<amazon.lib.ResultInfo> LoadAllModelsAsync(HashSet<ralveto.Project.Props5.EntityID> tempAlreadyLoadedLinks, string operationName, vim.AppOp.Context ctx, vim.AppOp.IInteractableProgressReporter pr)
    {
        ProgressHelperShared.ReportProgress(pr, 0.0f);
        Debug.Log($"{operationName}: Loading all models");

        const string OPERATION_NAME1 = "Loading all models.";
        var operationThinking = UserText.GetLocalizedString(OPERATION_NAME1);
        ProgressHelperShared.ReportOperation(pr, $"{operationName} {operationThinking}");
        SaveLoadedLinks(tempAlreadyLoadedLinks);
        PrepareAllHeadsToBeLoaded();

        var res = await aux.Singleton<ProjectOpener>.Instance.LoadSceneAsync(ctx, false, pr.CreateInteractableChild(1.0f), saveHeadsLoadStateForProject: false);
        if (vim.AppOp.ResourceGuard.App.Token.IsCancellationRequested)
        {
            return amazon.lib.ResultInfo.UserCancel;
        }

        Scene3DHelperShared.DispatchReloadedLinks();

        ProgressHelperShared.ReportProgress(pr, 1.0f);
        ProgressHelperShared.ReportOperation(pr, operationName);
        Debug.Log($"{operationName}: Loading all models finished");
        return res;
    }

    /// <summary>
    /// Flags only the lowest heads in loadedLinks, then reloads the scene. Progress reporting and
    /// the handling of cancellation are the same as in LoadAllModelsAsync.
    /// </summary>
    public static async Task<amazon.lib.ResultInfo> RestoreModelsLoadedStateAsync(HashSet<ralveto.Project.Props5.EntityID> loadedLinks, string operationName, vim.AppOp.Context ctx, vim.AppOp.IInteractableProgressReporter pr)
    {
        ProgressHelperShared.ReportProgress(pr, 0.0f);
        Debug.Log($"{operationName}: Restoring loaded models");

        const string OPERATION_NAME1 = "Unloading models";
        var operationThinking = UserText.GetLocalizedString(OPERATION_NAME1);
        ProgressHelperShared.ReportOperation(pr, $"{operationName} {operationThinking}");
        SetHeadsToLoad(loadedLinks);

        var res = await aux.Singleton<ProjectOpener>.Instance.LoadSceneAsync(ctx, false, pr.CreateInteractableChild(1.0f), saveHeadsLoadStateForProject: false);
        if (vim.AppOp.ResourceGuard.App.Token.IsCancellationRequested)
        {
            return amazon.lib.ResultInfo.UserCancel;
        }

        Scene3DHelperShared.DispatchReloadedLinks();

        ProgressHelperShared.ReportProgress(pr, 1.0f);
        ProgressHelperShared.ReportOperation(pr, operationName);
        Debug.Log($"{operationName}: Restoring loaded models finished");
        return res;
    }

    /// <summary>
    /// Collects the lowest heads under the current selection and flags them. Each one then gets
    /// loaded AND NOT flagged, so selected loaded heads unload, unselected loaded heads stay
    /// loaded, and unloaded heads stay unloaded. The root's children are then finalized and the
    /// scene reloaded.
    /// </summary>
    public static void UnloadLinksByCurrentSelection()
    {
        if (treeModel != null)
        {
            treeModel.ClearSelectedHeads();
            lowestHeadsBuffer.Clear();
            foreach (var child in treeModel.GetChildren(ralveto.Project.Props5.EntityID.Empty))
            {
                RefreshSelectionAndCollectLowestHeads(child, lowestHeadsBuffer);
            }
            foreach (var lowestHead in lowestHeadsBuffer)
            {
                var isHeadLoaded = treeModel.IsHeadLoaded(lowestHead);
                var newHeadToBeDisplayedState = isHeadLoaded && !treeModel.GetIsSelectedHead(lowestHead);
                treeModel.SetIsSelectedHead(lowestHead, newHeadToBeDisplayedState);
            }

            FinalizeHeadAndChildsSelection(treeModel.GetChildren(ralveto.Project.Props5.EntityID.Empty));

            lowestHeadsBuffer.Clear();
            Scene3DHelperShared.Reload3dScene();
        }
    }

    /// <summary>
    /// Attention!!! This function calls Scene3DHelperShared.Reload3dScene!
    /// </summary>
    public static void LoadLinksByCurrentSelection()
    {
        if (treeModel != null)
        {
            treeModel.ClearSelectedHeads();
            lowestHeadsBuffer.Clear();
            foreach (var child in treeModel.GetChildren(ralveto.Project.Props5.EntityID.Empty))
            {
                RefreshSelectionAndCollectLowestHeads(child, lowestHeadsBuffer);
            }
            // A head ends up loaded when it already was loaded OR when it is under the selection.
            // Example: an unloaded selected head becomes true, and an unloaded unselected head
            // stays false.
            foreach (var lowestHead in lowestHeadsBuffer)
            {
                var isHeadLoaded = treeModel.IsHeadLoaded(lowestHead);
                var newHeadToBeDisplayedState = isHeadLoaded || treeModel.GetIsSelectedHead(lowestHead);
                treeModel.SetIsSelectedHead(lowestHead, newHeadToBeDisplayedState);
            }

            FinalizeHeadAndChildsSelection(treeModel.GetChildren(ralveto.Project.Props5.EntityID.Empty));

            lowestHeadsBuffer.Clear();
            Scene3DHelperShared.Reload3dScene();
        }
    }

    /// <summary>
    /// Attention!!! This function calls Scene3DHelperShared.Reload3dScene!
    /// </summary>
    public static void UnloadAllLinksExceptCurrentSelection()
    {
        if (treeModel != null)
        {
            treeModel.ClearSelectedHeads();
            lowestHeadsBuffer.Clear();
            foreach (var child in treeModel.GetChildren(ralveto.Project.Props5.EntityID.Empty))
            {
                RefreshSelectionAndCollectLowestHeads(child, lowestHeadsBuffer);
            }

            FinalizeHeadAndChildsSelection(treeModel.GetChildren(ralveto.Project.Props5.EntityID.Empty));

            lowestHeadsBuffer.Clear();
            Scene3DHelperShared.Reload3dScene();
        }
    }

    /// <summary>
    /// Returns a new set on every call. It stays empty when SceneProps is missing.
    /// </summary>
    public static HashSet<ralveto.Project.Props5.EntityID> GetLowestLinks_IsHeadLoaded()
    {
        var result = new HashSet<ralveto.Project.Props5.EntityID>();

        var sceneProps = SceneProps.Instance;
        if (sceneProps != null)
        {
            foreach (var lowestHead in GetAllLowestHeads())
            {
                if (sceneProps.IsHeadLoaded(lowestHead))
                {
                    result.Add(lowestHead);
                }
            }
        }

        return result;
    }

    public static HashSet<ralveto.Project.Props5.EntityID> GetLowestLinks_IsSelectedHead()
    {
        var result = new HashSet<ralveto.Project.Props5.EntityID>();

        var sceneProps = SceneProps.Instance;
        if (sceneProps != null)
        {
            foreach (var lowestHead in GetAllLowestHeads())
            {
                if (sceneProps.GetIsSelectedHead(lowestHead))
                {
                    result.Add(lowestHead);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns false before a scene exists. It returns true when SceneProps is null or there are no
    /// lowest heads, because no unloaded head was found.
    /// </summary>
    public static bool IsAllModelsLoaded()
    {
        if (SceneBuilder.Instance == null)
        {
            return false; // too early
        }

        var sceneProps = SceneProps.Instance;
        if (sceneProps != null)
        {
            foreach (var lowestHead in GetAllLowestHeads())
            {
                if (!sceneProps.IsHeadLoaded(lowestHead))
                {
                    return false;
                }
            }
        }

        return true;
    }

    public static IEnumerable<ralveto.Project.Props5.EntityID> GetAllHeads()
    {
        if (treeModel != null)
        {
            foreach (var root in treeModel.GetChildren(ralveto.Project.Props5.EntityID.Empty))
            {
                foreach (var item in GetHeads(root))
                {
                    yield return item;
                }
            }
        }
    }

    /// <summary>
    /// Lazily yields the entity when it is a head, and then the heads below it. Descent stops at
    /// lowest heads and at non-head children, so the order is a pre-order walk of the head tree
    /// only.
    /// </summary>
    public static IEnumerable<ralveto.Project.Props5.EntityID> GetHeads(ralveto.Project.Props5.EntityID entity)
    {
        if (treeModel != null && treeModel.IsHead(entity))
        {
            yield return entity;

            if (!treeModel.IsLowestHead(entity))
            {
                foreach (var child in treeModel.GetChildren(entity))
                {
                    foreach (var item in GetHeads(child))
                    {
                        yield return item;
                    }
                }
            }
        }
    }

    public static IEnumerable<ralveto.Project.Props5.EntityID> GetAllLowestHeads()
    {
        return GetAllLowestHeads(treeModel);
    }

    /// <summary>
    /// A null sceneProps falls back to the tree model; when that is null too, nothing is yielded.
    /// </summary>
    public static IEnumerable<ralveto.Project.Props5.EntityID> GetAllLowestHeads(SceneBuilder.ISceneProps sceneProps)
    {
        if (sceneProps == null)
        {
            sceneProps = treeModel;
        }

        if (sceneProps != null)
        {
            foreach (var root in sceneProps.GetChildren(ralveto.Project.Props5.EntityID.Empty))
            {
                foreach (var item in GetLowestHeads(root, sceneProps))
                {
                    yield return item;
                }
            }
        }
    }

    private static IEnumerable<ralveto.Project.Props5.EntityID> GetLowestHeads(ralveto.Project.Props5.EntityID entity)
    {
        return GetLowestHeads(entity, treeModel);
    }

    // Called recursively
    public static IEnumerable<ralveto.Project.Props5.EntityID> GetLowestHeads(ralveto.Project.Props5.EntityID entity, SceneBuilder.ISceneProps sceneProps)
    {
        if (sceneProps == null)
        {
            sceneProps = treeModel;
        }

        if (sceneProps != null && sceneProps.IsHead(entity))
        {
            if (sceneProps.IsLowestHead(entity))
            {
                yield return entity;
            }
            else
            {
                foreach (var child in sceneProps.GetChildren(entity))
                {
                    foreach (var item in GetLowestHeads(child, sceneProps))
                    {
                        yield return item;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Attention!!! This function calls Scene3DHelperShared.Reload3dScene!
    /// </summary>
    public static void LoadLink(ralveto.Project.Props5.EntityID entity)
    {
        var sceneProps = SceneProps.Instance;
        if (sceneProps == null)
        {
            Debug.LogError("Can't get SceneProps");
            return;
        }

        if (!sceneProps.IsHead(entity))
        {
            Debug.LogError("Try to load not head entity");
            return;
        }

        sceneProps.ClearSelectedHeads();
        foreach (var lowestHead in GetAllLowestHeads())
        {
            sceneProps.SetIsSelectedHead(lowestHead, sceneProps.IsHeadLoaded(lowestHead));
        }
        if (sceneProps.IsLowestHead(entity))
        {
            sceneProps.SetIsSelectedHead(entity, true);
        }
        else
        {
            foreach (var lowestHead in GetLowestHeads(entity))
            {
                sceneProps.SetIsSelectedHead(lowestHead, true);
            }
        }

        foreach (var root in sceneProps.GetChildren(ralveto.Project.Props5.EntityID.Empty))
        {
            FinalizeHeadAndChildsSelection(root);
        }

        Scene3DHelperShared.Reload3dScene();
    }

    /// <summary>
    /// A selected head flags and collects all its lowest heads and stops there. An unselected
    /// lowest head is collected and flagged only when some child is selected. Other unselected
    /// heads recurse. Non-heads and a missing tree model do nothing.
    /// </summary>
    private static void RefreshSelectionAndCollectLowestHeads(ralveto.Project.Props5.EntityID entity, List<ralveto.Project.Props5.EntityID> lowestHeads)
    {
        if (treeModel != null && treeModel.IsHead(entity))
        {
            if (treeModel.GetIsSelected(entity))
            {
                foreach (var item in GetLowestHeads(entity))
                {
                    treeModel.SetIsSelectedHead(item, true);
                    lowestHeads.Add(item);
                }
                return;
            }
            else
            {
                if (treeModel.IsLowestHead(entity))
                {
                    lowestHeads.Add(entity);
                    var r = treeModel.GetIsAnyChildsSelected(entity);
                    treeModel.SetIsSelectedHead(entity, r);
                    return;
                }

                foreach (var child in treeModel.GetChildren(entity))
                {
                    RefreshSelectionAndCollectLowestHeads(child, lowestHeads);
                }
            }
        }
    }

    private static bool FinalizeHeadAndChildsSelection(ralveto.Project.Props5.EntityID entity)
    {
        return FinalizeHeadAndChildsSelection(entity, treeModel);
    }

    /// <summary>
    /// Post-order pass: a lowest head keeps its own flag, and any other head becomes the OR of its
    /// children's results. Because |= does not short-circuit, every child is finalized. Example: a
    /// head over L1 flagged true and L2 flagged false ends up true. A non-head returns false and is
    /// left unchanged.
    /// </summary>
    private static bool FinalizeHeadAndChildsSelection(ralveto.Project.Props5.EntityID entity, SceneBuilder.ISceneProps sceneProps)
    {
        var r = false;

        if (sceneProps != null && sceneProps.IsHead(entity))
        {
            if (sceneProps.IsLowestHead(entity))
            {
                r = sceneProps.GetIsSelectedHead(entity);
            }
            else
            {
                foreach (var child in sceneProps.GetChildren(entity))
                {
                    r |= FinalizeHeadAndChildsSelection(child, sceneProps);
                }
            }
            sceneProps.SetIsSelectedHead(entity, r);
        }
        return r;
    }

    public static void FinalizeHeadAndChildsSelection(IEnumerable<ralveto.Project.Props5.EntityID> roots)
    {
        FinalizeHeadAndChildsSelection(roots, treeModel);
    }

    /// <summary>
    /// Null roots mean the children of Empty, so passing null finalizes the whole tree.
    /// </summary>
    public static void FinalizeHeadAndChildsSelection(IEnumerable<ralveto.Project.Props5.EntityID> roots, SceneBuilder.ISceneProps sceneProps)
    {
        if (sceneProps == null)
        {
            sceneProps = treeModel;
        }

        roots ??= sceneProps.GetChildren(ralveto.Project.Props5.EntityID.Empty);

        foreach (var root in roots)
        {
            FinalizeHeadAndChildsSelection(root, sceneProps);
        }
    }

    /// <summary>
    /// Deactivating and then reactivating the object makes Unity run its disable and enable
    /// callbacks on it and its children.
    /// </summary>
    public static void HackRefreshCanvasPixelPerfect(GameObject gameObject)
    {
        gameObject.SetActive(false);
        gameObject.SetActive(true);
    }

    public static void HackRefreshCanvasPixelPerfect(this Canvas canvas)
    {
        HackRefreshCanvasPixelPerfect(canvas.gameObject);
    }

    /// <summary>
    /// async void: failures are only logged, and UserCancel is treated as a normal ending.
    /// </summary>
    public static async void ApplyLastUsedAppearance_InBlockingUI(bool preserveCurrentSelection)
    {
        var taskResult = await SceneOperationsQueue.Instance.EnqueueThreadingOperation("ApplyLastUsedAppearance", (CancellationToken cancel) => ApplyLastUsedAppearanceAsync(cancel, preserveCurrentSelection));
        if (taskResult != SceneBuilder.TreeModelResult.OK && taskResult != SceneBuilder.TreeModelResult.UserCancel)
        {
            Debug.LogError($"Can't ApplyLastUsedAppearance. Error: {taskResult}");
        }
    }

    /// <summary>
    /// When before and after are both empty or null and mid is not null, mid itself is returned,
    /// not a copy. Otherwise a new list concatenates the non-null parts, so an all-null input gives
    /// an empty list.
    /// </summary>
    public static List<VOP> CombineVisualOperationsIntoOneNotNullList(List<VOP> before, List<VOP> mid, List<VOP> after)
    {
        if ((before == null || before.Count == 0) && mid != null && (after == null || after.Count == 0))
        {
            return mid;
        }

        var result = new List<VOP>();
        if (before != null)
        {
            result.AddRange(before);
        }
        if (mid != null)
        {
            result.AddRange(mid);
        }
        if (after != null)
        {
            result.AddRange(after);
        }
        return result;
    }

    /// <summary>
    /// Uses the last used appearance set, falling back to the home appearance. Without a scene it
    /// reports OK.
    /// </summary>
    public static async Task<SceneBuilder.TreeModelResult> ApplyLastUsedAppearanceAsync(CancellationToken cancelToken, bool preserveCurrentSelection, ExtraVOPs extras = null)
    {
        if (SceneBuilder.Instance == null)
        {
            return SceneBuilder.TreeModelResult.OK;
        }

        var lastUsedSet = AppearanceTemplatesManager.Instance.LastUsedSet;
        if (lastUsedSet != null)
        {
            return await AppearanceTemplatesManager.Instance.ApplyAppearanceSet(lastUsedSet, cancelToken, preserveCurrentSelection, extras);
        }

        return await ApplyHomeAppearanceAsync(cancelToken, preserveCurrentSelection, extras);
    }

    /// <summary>
    /// Falls back from the last used set to the home set. When neither exists it returns Ok with an
    /// empty list, and a null list from the scene also becomes empty.
    /// </summary>
    public static async Task<(amazon.lib.ResultInfo, List<VOP>)> GetLastUsedATVisualOperations(CancellationToken cancelToken)
    {
        var appearSet = AppearanceTemplatesManager.Instance.LastUsedSet;
        if (appearSet == null)
        {
            appearSet = AppearanceTemplatesManager.Instance.HomeSet;
        }

        if (appearSet == null)
        {
            return (amazon.lib.ResultInfo.Ok, new List<VOP>(0));
        }

        var result = await SceneBuilder.Instance.GetVisualOpsFromAppearSet(cancelToken, appearSet);
        return (result.resInfo, result.visual_operations ?? new List<VOP>(0));
    }

    /// <summary>
    /// The home appearance set is preferred. Next come the home viewpoint's stored operations
    /// wrapped with the extras. When neither exists, only the extra operations are applied, with an
    /// empty list if there are no extras.
    /// </summary>
    public static async Task<SceneBuilder.TreeModelResult> ApplyHomeAppearanceAsync(CancellationToken cancelToken, bool preserveCurrentSelection, ExtraVOPs extras = null)
    {
        if (SceneBuilder.Instance == null)
        {
            return SceneBuilder.TreeModelResult.OK;
        }

        var homeSet = AppearanceTemplatesManager.Instance.HomeSet;
        var homeViewPoint = Scene.vimRoot?.ViewpointsManager.HomeViewPoint;
        if (homeSet != null)
        {
            return await AppearanceTemplatesManager.Instance.ApplyAppearanceSet(homeSet, cancelToken, preserveCurrentSelection, extras);
        }

        if (homeViewPoint?.RawData5 != null)
        {
            var vops = new List<VOP>();
            if (homeViewPoint.RawData5.visualOperations != null)
            {
                foreach (var visualOperation in homeViewPoint.RawData5.visualOperations)
                {
                    vops.Add(new VOP(visualOperation));
                }
            }
            vops = CombineVisualOperationsIntoOneNotNullList(extras?.before, vops, extras?.after);
            return await SetVisualOperationsAsync(false, cancelToken, vops, preserveCurrentSelection);
        }

        var extraVops = CombineVisualOperationsIntoOneNotNullList(extras?.before, null, extras?.after);
        return await SetVisualOperationsAsync(false, cancelToken, extraVops, preserveCurrentSelection);
    }

    /// <summary>
    /// Only OK, UserCancel and UnexpectedError map directly; any other tree result is logged and
    /// reported as UnexpectedError.
    /// </summary>
    public static amazon.lib.Result TreeModelResult2amazonLibResult(SceneBuilder.TreeModelResult treeResult)
    {
        switch (treeResult)
        {
            case SceneBuilder.TreeModelResult.OK:
                return amazon.lib.Result.Ok;
            case SceneBuilder.TreeModelResult.UserCancel:
                return amazon.lib.Result.UserCancel;
            case SceneBuilder.TreeModelResult.UnexpectedError:
                return amazon.lib.Result.UnexpectedError;
            default:
                Debug.LogError($"unexpected result: {treeResult}");
                return amazon.lib.Result.UnexpectedError;
        }
    }

    /// <summary>
    /// Sets missing from the order map are appended to it first, so the sort compares known
    /// positions. The sort compares the two positions by subtraction and puts the lower one first.
    /// A null or empty result from the API is returned as it is.
    /// </summary>
    public static List<vim.AppearSet> LoadSortedAppearSetsList()
    {
        vim.Marker.api.AppearSets.GetAllLoaded(out List<vim.AppearSet> sets);
        if (sets != null && sets.Count > 0)
        {
            var orderMap = vim.Marker.api.AppearSets.GetOrderMap();
            TryToFixAppearSetOrderMap(sets, orderMap);
            sets.Sort((a, b) =>
            {
                var orderA = orderMap.ContainsKey(a.GUID) ? orderMap[a.GUID] : -1;
                var orderB = orderMap.ContainsKey(b.GUID) ? orderMap[b.GUID] : -1;
                return orderA - orderB;
            });
        }
        return sets;
    }

    /// <summary>
    /// Missing sets get positions continuing from the current map size. Example: a map with 3
    /// entries and two new sets gives them 3 and 4, and the reorder call is made only when
    /// something was added. The pooled list goes back to the pool when the using scope ends.
    /// </summary>
    private static void TryToFixAppearSetOrderMap(List<vim.AppearSet> sets, Dictionary<Guid, int> map)
    {
        using var _ = UnityEngine.Pool.CollectionPool<List<vim.AppearSet>, vim.AppearSet>.Get(out var missingSets);
        foreach (var appearSet in sets)
        {
            if (!map.ContainsKey(appearSet.GUID))
            {
                missingSets.Add(appearSet);
            }
        }

        if (missingSets.Count > 0)
        {
            var order = map.Count;
            foreach (var appearSet in missingSets)
            {
                map[appearSet.GUID] = order++;
            }
            vim.Marker.api.AppearSets.Reorder();
        }
    }

    /// <summary>
    /// Measures the preferred width with a fixed size of 0 by 17 passed to UIHelperShared.
    /// </summary>
    public static float CalculateCaptionWidth(UnityEngine.UI.Text textObj, string str)
    {
        var size = new Vector2(0f, 17f);
        return UIHelperShared.GetPreferredWidth(textObj, in size, str);
    }

    /// <summary>
    /// Constrains the width to the text object's current rect width and leaves the height as 0 for
    /// the measurement.
    /// </summary>
    public static float CalculateCaptionHeight(UnityEngine.UI.Text textObj, string str)
    {
        return CalculateCaptionHeight(textObj, str, new Vector2(textObj.rectTransform.rect.width, 0f));
    }

    public static float CalculateCaptionHeight(UnityEngine.UI.Text textObj, string str, Vector2 size)
    {
        return UIHelperShared.GetPreferredHeight(textObj, in size, str);
    }

    /// <summary>
    /// The GUID lookup wins. Otherwise the first loaded set whose Name equals the given name is
    /// returned, or null when none matches.
    /// </summary>
    public static vim.AppearSet FindAppearSetByGuidOrName(Guid guid, string name)
    {
        if (vim.Marker.api == null)
        {
            Debug.LogError("Can't get API");
            return null;
        }

        if (vim.Marker.api.AppearSets == null)
        {
            Debug.LogError("Can't get AppearSets API");
            return null;
        }

        var appearSet = vim.Marker.api.AppearSets.GetLoaded(guid);
        if (appearSet != null)
        {
            return appearSet;
        }

        vim.Marker.api.AppearSets.GetAllLoaded(out List<vim.AppearSet> sets);
        return sets.Find(s => s.Name == name);
    }

    /// <summary>
    /// Unknown unit values are logged and treated as not feet.
    /// </summary>
    public static bool IsFeet(settings.UnitsEnum units)
    {
        switch (units)
        {
            case settings.UnitsEnum.Feet_And_Inches:
            case settings.UnitsEnum.Decimal_Feet:
                return true;
            case settings.UnitsEnum.Meters:
            case settings.UnitsEnum.Millimeters:
                return false;
            default:
                Debug.LogError("Unhandled units");
                return false;
        }
    }

    /// <summary>
    /// Path.GetExtension keeps the leading dot and takes only the last extension. Example:
    /// "a.b.txt" gives ("a.b", ".txt").
    /// </summary>
    public static (string FileName, string Ext) SeparateFileNameAndExt(string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);

        return (name, ext);
    }

    public static List<ralveto.Project.Props5.EntityIdNamed> GetProjectExistsAndLoadedModels()
    {
        bool condition(ralveto.Project.Props5.EntityIdNamed model) => ModelStateHelper.GetModelState(model) == ModelStateHelper.ModelIdState.EXISTS_LOADED;
        return GetProjectModels(condition);
    }

    /// <summary>
    /// Copies OrderedLinkedModels into a new list before filtering, so the manager's list is never
    /// changed. It returns null both when there is no manager and when nothing passes the filter.
    /// </summary>
    public static List<ralveto.Project.Props5.EntityIdNamed> GetProjectModels(Predicate<ralveto.Project.Props5.EntityIdNamed> condition = null)
    {
        if (ProjectManager.Instance == null)
        {
            return null;
        }
        var list = new List<ralveto.Project.Props5.EntityIdNamed>(ProjectManager.Instance.OrderedLinkedModels);
        if (condition != null)
        {
            list.RemoveAll(model => !condition(model));
        }
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Returns true when the warning was shown. The caption format receives an empty string as
    /// argument 0 and EvvirelPlusRed as argument 1.
    /// </summary>
    public static bool TryShowNoEvvirelPlusWarning(string noEvvirelPlusCaption)
    {
        var isSuccess = HasEvvirelPlusClashAutomation();
        if (!isSuccess)
        {
            var caption = string.Format(noEvvirelPlusCaption, "", EvvirelPlusRed);
            aux.SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(caption);
        }
        return !isSuccess;
    }

    public static bool HasEvvirelPlusClashAutomation()
    {
        return LoadedProject.IsClashAutomationEnabledOrLocalProject();
    }

    public static bool HasEvvirelPlusCustomStatuses()
    {
        return LoadedProject.IsCustomStatusesEnabledOrLocalProject();
    }

    public static bool HasEvvirelPlusSeparatedProcoreStatuses()
    {
        return LoadedProject.IsSeparatedProcoreStatusesOrLocalProject();
    }

    public static void ShowOperationCannotBeExecutedMessage(string errorCaption)
    {
        aux.Trace.Warning(string.Format(UserText.OperationCannotBeExecutedReasonFormat, "\n", errorCaption));
    }

    /// <summary>
    /// For an unknown user only the name comes from GetUserName, and the other three fields are
    /// null.
    /// </summary>
    public static (string name, string company, string department, string location) GetUserDetailedInfo(string email)
    {
        var user = aux.Singleton<services.AccountController>.Instance.FindUser(email);
        if (user != null)
        {
            return (user.FullName, user.Company, user.Department, user.Location);
        }
        return (aux.Singleton<services.AccountController>.Instance.GetUserName(email), null, null, null);
    }

    public static (string name, string details) GetUserInfo(string email)
    {
        string name = null;
        string details = null;
        var user = aux.Singleton<services.AccountController>.Instance.FindUser(email);
        if (user != null)
        {
            name = user.FullName;
            details = UserDetailsToString(user.Company, user.Department, user.Location);
        }
        else
        {
            name = aux.Singleton<services.AccountController>.Instance.GetUserName(email);
        }
        return (name, details);
    }

    /// <summary>
    /// Joins the non-empty parts with a bullet separator. Example: ("A", null, "C") gives "A • C",
    /// and all empty parts give an empty string.
    /// </summary>
    public static string UserDetailsToString(string company, string department, string location)
    {
        using var _ = new SharedStringBuilder(out var stringBuilder);
        AddCaption(stringBuilder, company);
        AddCaption(stringBuilder, department);
        AddCaption(stringBuilder, location);

        void AddCaption(StringBuilder stringBuilder, string caption)
        {
            if (!string.IsNullOrEmpty(caption))
            {
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(" • ");
                }

                stringBuilder.Append(caption);
            }
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Adds the rect's local center, scaled by RetinaSupport.uiDPIScale, to the transform's x and y
    /// position.
    /// </summary>
    public static Vector2 RTGetCenterPositionAsWorldPos(this RectTransform rt)
    {
        return new Vector2(rt.position.x, rt.position.y) + ((rt.rect.center) * RetinaSupport.uiDPIScale);
    }

    /// <summary>
    /// Lazily yields four page and scroll hotkeys. Each action captures listBuilder and calls it
    /// when triggered.
    /// </summary>
    public static IEnumerable<input2.TriggerData> GetListBuilderNavigationTriggers(ui6.IListBuilder listBuilder)
    {
        yield return new input2.TriggerData("Page Up", () => listBuilder.SwitchPage(false), new input2.HotKeyConfig(KeyCode.PageUp, input2.HotkeyOptions.Default));
        yield return new input2.TriggerData("Page Down", () => listBuilder.SwitchPage(true), new input2.HotKeyConfig(KeyCode.PageDown, input2.HotkeyOptions.Default));
        yield return new input2.TriggerData("Home", () => listBuilder.ScrollToTop(), new input2.HotKeyConfig(KeyCode.Home, input2.HotkeyOptions.Default));
        yield return new input2.TriggerData("End", () => listBuilder.ScrollToBottom(), new input2.HotKeyConfig(KeyCode.End, input2.HotkeyOptions.Default));
    }

    public static bool IsProjectHasSheets()
    {
        // The pooled sheet list is released when the using scope ends, after Count has been read.
        using var l = SheetsHelper.GetSheetsPooled(out var sheets);
        return sheets.Count > 0;
    }

    /// <summary>
    /// Returning '\0' makes a Unity input field drop the character, so line breaks cannot be typed
    /// or pasted.
    /// </summary>
    public static char InputFieldValidator_RemoveNewLine(string text, int charIndex, char addedChar)
    {
        return addedChar switch
        {
            '\n' or
            '\r' => '\0',
            _ => addedChar
        };
    }

    public static char InputFieldValidator_PositiveDigitsOnly(string text, int index, char addedChar)
    {
        return char.IsDigit(addedChar) ? addedChar : '\0';
    }

    /// <summary>
    /// Compares every result with the first. Any mismatch gives Any at once. Otherwise the first
    /// result decides between All and None. Example: [true, true] gives All, [true, false] gives
    /// Any, and an empty collection or a null condition gives None.
    /// </summary>
    public static AmountEnum AllAnyNone<T>(this IEnumerable<T> collection, Predicate<T> condition)
    {
        if (condition == null)
        {
            return AmountEnum.None;
        }
        var res = false;
        var isFirst = true;
        foreach (var item in collection)
        {
            var r = condition(item);
            if (isFirst)
            {
                isFirst = false;
                res = r;
            }
            else
            {
                if (res != r)
                {
                    return AmountEnum.Any;
                }
            }
        }
        if (res)
        {
            return AmountEnum.All;
        }
        return AmountEnum.None;
    }
}
