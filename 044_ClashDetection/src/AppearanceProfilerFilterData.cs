/*
 * A fixed table of visual operations. For each one it records which filter tabs show it and
 * whether it is offered in the add-operation dropdown. The constructor sets the registration
 * order, and that order decides both the dropdown order and where separators fall.
 * BuildVisualOptionsList turns the table into dropdown entries, and IsFiltered tells a caller
 * whether an operation is hidden under the current filter tab.
 */
using System;
using System.Collections.Generic;
using AppProfiler;
using aux;
using input2;

public class AppearanceProfilerFilterData
{
    public class OperationFilterData
    {
        /// <summary>
        /// The filter tabs under which this operation is shown. An empty array means it matches no
        /// specific tab and appears only under All.
        /// </summary>
        private readonly FilterEnum[] filters;
        public readonly SceneBuilder.VisualOperationEnum Operation;
        
        public string Name => UserText.GetVisualOperationName(Operation);

        /// <summary>
        /// False for the reset operations: they stay in the table for filtering but are not offered
        /// in the dropdown.
        /// </summary>
        public bool CanAddToOptionsList { get; }
        
        public OperationFilterData(
            SceneBuilder.VisualOperationEnum operation,
            bool addToOptionList,
            params FilterEnum[] filters)
        {
            Operation = operation;
            this.filters = filters;
            CanAddToOptionsList = addToOptionList;
        }

        /// <summary>
        /// Returns true (hidden) when the filter is not listed. Example: SET_COLOR with {Color}
        /// gives false for Color and true for Hide.
        /// </summary>
        public bool IsFiltered(FilterEnum filter)
        {
            for (int i = 0; i < filters.Length; i++)
            {
                if (filters[i] == filter)
                {
                    return false;
                }
            }

            return true;
        }
    }

    private List<OperationFilterData> operationsList;
    
    public AppearanceProfilerFilterData()
    {
        operationsList = new List<OperationFilterData>();
        
        // ENLARGE_SELECTION and EXCLUDE_RANGE_FROM_SELECTION get no filters, so they are shown
        // only under All.
        AddOperationToList(SceneBuilder.VisualOperationEnum.OPERATION_HIDE_SELECTED,   true, FilterEnum.Hide);
        AddOperationToList(SceneBuilder.VisualOperationEnum.OPERATION_ISOLATE,  true, FilterEnum.Hide);
        AddOperationToList(SceneBuilder.VisualOperationEnum.OPERATION_COLORISE,        	   true, FilterEnum.Hide);
        AddOperationToList(SceneBuilder.VisualOperationEnum.OPERATION_SET_SELECTION_CLOUD, true, FilterEnum.Transparency);
        AddOperationToList(SceneBuilder.VisualOperationEnum.OPERATION_SET_TRANSPARENCY,    true, FilterEnum.Transparency);
        AddOperationToList(SceneBuilder.VisualOperationEnum.OPERATION_RESET_TRANSPARENCY,    false, FilterEnum.Transparency);
        AddOperationToList(SceneBuilder.VisualOperationEnum.OPERATION_SET_COLOR,      	   true, FilterEnum.Color);
        AddOperationToList(SceneBuilder.VisualOperationEnum.OPERATION_RESET_COLOR,      	   false, FilterEnum.Color);
        AddOperationToList(SceneBuilder.VisualOperationEnum.OPERATION_ENLARGE_SELECTION,   	   true);
        AddOperationToList(SceneBuilder.VisualOperationEnum.OPERATION_EXCLUDE_RANGE_FROM_SELECTION,   	   true);
    }
    
    /// <summary>
    /// Appends entries to options and returns the last group number used. Starting at 0: HIDE,
    /// ISOLATE and COLORISE go in group 0; SELECTION_CLOUD goes in group 1; SET_TRANSPARENCY,
    /// SET_COLOR, ENLARGE and EXCLUDE go in group 2; the method returns 2.
    /// </summary>
    public int BuildVisualOptionsList(
        List<DropdownOptions> options,
        Action<SceneBuilder.VisualOperationEnum> action,
        int startGroup = 0,
        bool includeHideUnhideTooltip = false)
    {
        int groupNumber = startGroup;
        
        foreach (var op in operationsList)
        {
            if (!op.CanAddToOptionsList)
            {
                continue;
            }
            
            string text = op.Name;
            string toolTip = string.Empty;
                
            if (includeHideUnhideTooltip)
            {
                if (op.Operation == SceneBuilder.VisualOperationEnum.OPERATION_HIDE_SELECTED 
                    || op.Operation == SceneBuilder.VisualOperationEnum.OPERATION_ISOLATE)
                {
                    // The hotkey string is null-coalesced, so the tooltip is never null.
                    toolTip = Input2.GetHideUnhideHotKeyString() ?? "";
                }
            }

            options.Add(new DropdownOptions(
                name: text,
                spr: null,
                action: () => { action?.Invoke(op.Operation); },
                groupID: groupNumber,
                isInteractable: true,
                tooltip: toolTip));
            
            if (DrawLineAfterOperation(op.Operation))
            {
                groupNumber++;
            }
        }

        return groupNumber;
    }

    private bool DrawLineAfterOperation(SceneBuilder.VisualOperationEnum op)
    {
        switch (op)
        {
            case SceneBuilder.VisualOperationEnum.OPERATION_COLORISE:
                return true;
            case SceneBuilder.VisualOperationEnum.OPERATION_SET_SELECTION_CLOUD:
                return true;
        }
        
        return false;
    }

    public bool IsFiltered(SceneBuilder.VisualOperationEnum operation, FilterEnum filter)
    {
        // The placeholder operation and the All tab are never filtered, and no table lookup is
        // done for them.
        if (operation == SceneBuilder.VisualOperationEnum.OPERATION_SELECT_VISUAL_OPERATION_TYPE || 
            filter == FilterEnum.All)
        {
            return false;
        }
        
        var operationFilter = operationsList.Find(d => d.Operation == operation);

        // An operation with no rule logs an error and counts as filtered, so it is hidden rather
        // than shown.
        if (operationFilter == null)
        {
            UnityEngine.Debug.LogError($"There is no rule for this operation {operation.ToString()}");
            return true;
        }
        
        return operationFilter.IsFiltered(filter);
    }

    private void AddOperationToList(SceneBuilder.VisualOperationEnum operation, bool addToOptionList, params FilterEnum[] filters)
    {
        // A duplicate registration is rejected with an error; the first rule for that operation is
        // kept.
        if (operationsList.Find(o => o.Operation == operation) != null)
        {
            UnityEngine.Debug.LogError($"Already has rule for this operation: {operation.ToString()}");
            return;
        }
        
        operationsList.Add(new OperationFilterData(operation, addToOptionList, filters));
    }
}
