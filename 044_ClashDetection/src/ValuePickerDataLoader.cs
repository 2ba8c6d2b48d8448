/*
 * Connects a ValuesPicker to a PropertyConditionDataSource: it loads, pages, searches and tracks
 * the values a user selects for the current category, property and operation. Picker events drive
 * the work. Expanding starts a quick load, a search either filters in memory or starts a delayed
 * search load, and load-more moves through pages of the accessor or fetches more values. Every
 * load waits in a DelayedCall until the data source is not busy, then issues a request tied to a
 * TreeModelCancelation kept in currentLoader. A callback only acts when its cancelation is still
 * currentLoader, so only the newest request updates the picker. SetExternalData must supply a
 * property before loads can run, since they all read selectedProperty.
 */
using aux;
using loader;
using settings;
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto.db;

public class ValuePickerDataLoader
{
    ApplicationOptions Settings => SettingsService.Instance.CurrentSettings;
    /// <summary>
    /// True once the selection count reaches or passes MaxToggledItemCount; the picker then
    /// disables further toggling and shows its limit error.
    /// </summary>
    bool HasMaximumSelectedValues => currentSelectedValues.Count >= picker.Params.MaxToggledItemCount;
    
    PropertyConditionDataSource dataSource;

    ValuesPicker picker;
    /// <summary>
    /// Holds the pending DelayedCall while waiting, then the TreeModelCancelation once a request is
    /// issued; handlers compare against it by reference.
    /// </summary>
    ICancelable currentLoader;
    CategoryData selectedCategory;
    PropertyData selectedProperty;
    OpData selectedOperation;
    IValuesAccessor accessor;
    ValuesPicker.ValuesSet currentSelectedValues;
    /// <summary>
    /// Values the user typed and selected that are shown as extra items beside the accessor's
    /// pages; they are pruned to those still selected when a selection completes.
    /// </summary>
    List<ValueData> newValues;
    /// <summary>
    /// Last search string parsed into a value; null after an empty or unparsable search and
    /// whenever a quick or full load starts.
    /// </summary>
    ValueData lastSearchValue;
    /// <summary>
    /// Zero-based page into the accessor, each page holding MaxElementsOnPage values.
    /// </summary>
    int currentPageId;

    public event Action<List<ValueData>> OnValuesSelected;
    public event Action OnInteracted;

    public ValuePickerDataLoader(ValuesPicker picker, PropertyConditionDataSource dataSource)
    {
        this.picker = picker;
        this.dataSource = dataSource;

        newValues = new List<ValueData>();
        currentSelectedValues = new ValuesPicker.ValuesSet();

        picker.OnExpandedChanged += Picker_OnExpandedChanged;
        picker.OnSearchRequest += Picker_OnSearchRequest;
        picker.OnLoadMoreRequest += Picker_OnLoadMoreRequest;

        picker.OnSelectionChange += Picker_OnSelectionChange;
        picker.OnSelectionComplete += Picker_OnSelectionComplete;
        picker.OnInteracted += Picker_OnInteracted;

        // Each handler below refreshes item captions only for value types whose display depends on
        // that setting.
        Settings.AngularUnits.OnChanged += Settings_FindItemsAngularUnitsChanged;
        Settings.LinearUnits.OnChanged += Settings_FindItemsLinearUnitsChanged;
        Settings.DecimalPrecision.OnChanged += Settings_FindItemsDecimalPrecisionChanged;
        Settings.FractionPrecision2.OnChanged += Settings_FindItemsFractionPrecisionChanged;
    }

    public void SetExternalData(CategoryData category, PropertyData property, OpData operation)
    {
        // With no earlier selection the null-conditional yields false, so the part counts as
        // changed; the first call with any arguments therefore always applies them.
        bool categoryChanged = !(selectedCategory?.IsSame(category) ?? false);
        bool propertyChanged = !(selectedProperty?.IsSame(property) ?? false);
        bool operationChanged = !(selectedOperation?.IsSame(operation) ?? false);

        if (categoryChanged || propertyChanged || operationChanged)
        {
            selectedCategory = category;
            selectedProperty = property;
            selectedOperation = operation;

            // Search is turned off for Bool properties even when the picker is interactable.
            bool isInteractable = selectedCategory != null && selectedProperty != null && selectedOperation?.SupportsValue == true;
            picker.SetInteractable(isInteractable);
            picker.SetSearchAvailable(isInteractable && selectedProperty.ValueType != AttribBase.ValueType.Bool);
        }

        // Changing only the operation, between operations that take a value, keeps the current
        // selection and typed values.
        if (categoryChanged || propertyChanged || selectedOperation == null || !selectedOperation.SupportsValue)
        {
            newValues.Clear();
            currentSelectedValues = new ValuesPicker.ValuesSet();
            picker.SetSelectionCaption(null);
        }
    }

    public List<ValueData> GetSelectedValues()
    {
        return currentSelectedValues.ToList();
    }

    public void SetSelectedValues(List<ValueData> values)
    {
        // A null list clears the selection, and the caption is then set to null.
        currentSelectedValues = values == null ? new ValuesPicker.ValuesSet() : new ValuesPicker.ValuesSet(values);
        RefreshOnSelectionComplete(values);
    }

    void RefreshOnSelectionComplete(List<ValueData> selectionList)
    {
        // Typed values that were unselected drop out, so they stop showing as extra items.
        newValues.RemoveAll(x => !currentSelectedValues.Contains(x));
        picker.SetSelectionCaption(selectionList?.FormString());
    }

    void Settings_FindItemsAngularUnitsChanged(AngularUnitsEnum units)
    {
        if (selectedProperty != null && selectedProperty.ValueType == AttribBase.ValueType.DoubleAngle)
            picker.RefreshItemsCaptions();
    }

    void Settings_FindItemsLinearUnitsChanged(UnitsEnum units)
    {
        if (selectedProperty != null &&
            (selectedProperty.ValueType == AttribBase.ValueType.DoubleLength ||
            selectedProperty.ValueType == AttribBase.ValueType.DoubleArea ||
            selectedProperty.ValueType == AttribBase.ValueType.DoubleVolume))
        {
            picker.RefreshItemsCaptions();
        }
    }

    void Settings_FindItemsDecimalPrecisionChanged(MeterAccuracyEnum meterAccuracy)
    {
        // Decimal precision applies to every double type except lengths shown in feet and inches,
        // which follow fraction precision instead.
        if (selectedProperty != null &&
            (selectedProperty.ValueType != AttribBase.ValueType.DoubleLength ||
             Settings.LinearUnits.Value != UnitsEnum.UNITS_TYPE_FEET_INCHES) &&
            UnitsConverter.IsDouble(selectedProperty.ValueType))
        {
            picker.RefreshItemsCaptions();
        }
    }

    void Settings_FindItemsFractionPrecisionChanged(FeetAccuracyEnum accuracy)
    {
        if (selectedProperty != null &&
            selectedProperty.ValueType == AttribBase.ValueType.DoubleLength &&
            Settings.LinearUnits.Value == UnitsEnum.UNITS_TYPE_FEET_INCHES)
        {
            picker.RefreshItemsCaptions();
        }
    }

    void Picker_OnInteracted()
    {
        OnInteracted?.Invoke();
    }

    void Picker_OnSelectionChange(List<ValuesPicker.SelectionChangeData> selection)
    {
        bool needReorder = false;
        foreach (var changeInfo in selection)
        {
            // An entry whose toggle state already matches membership is skipped, e.g. toggling on
            // a value that is already selected.
            bool isValueWePlayWith = currentSelectedValues.Contains(changeInfo.data);
            bool isActionWePerform = changeInfo.isToggled;
            bool actionNotNeededHere = isValueWePlayWith == isActionWePerform;
            
            if (actionNotNeededHere)
                continue;
            
            if (isActionWePerform)
            {
                currentSelectedValues.Add(changeInfo.data);
                // A new item enters the list only when it is the current search value: typing "5"
                // and toggling its new item appends it once to newValues and the picker, and the
                // list is reordered once after the loop.
                if (changeInfo.isNew && changeInfo.data.IsSame(lastSearchValue))
                {
                    newValues.Add(lastSearchValue);
                    picker.AddNewItem(lastSearchValue);
                    needReorder = true;
                }
            }
            else
            {
                currentSelectedValues.Remove(changeInfo.data);
            }
        }

        // Run after the whole batch so the limit reflects the final count.
        picker.RefreshItemsInteractability(HasMaximumSelectedValues);
        picker.SetMaxValuesSelectedError(HasMaximumSelectedValues);

        if (needReorder)
            picker.ReOrderList();
    }

    void Picker_OnSelectionComplete()
    {
        // Completing with nothing selected but a parsed search value selects that value; it is
        // added to newValues only when the current page does not already hold it, avoiding a
        // duplicate item.
        if (lastSearchValue != null && currentSelectedValues.Count == 0)
        {
            if (!GetCurrentPageFromAccessor().Any(x => x.IsSame(lastSearchValue)))
                newValues.Add(lastSearchValue);
            currentSelectedValues.Add(lastSearchValue);
        }

        var selectionList = currentSelectedValues.ToList();
        RefreshOnSelectionComplete(selectionList);

        OnValuesSelected?.Invoke(selectionList);
    }

    void Picker_OnExpandedChanged(bool isExpanded)
    {
        // Collapsing, or expanding with no property, cancels any pending load; the enter-value
        // view is set on every expansion.
        if (isExpanded && selectedProperty != null)
            TryGetQuickValuesAccess();
        else
            TryStopLoaders();

        if (isExpanded)
            picker.SetEnterValueView();
    }

    void Picker_OnSearchRequest(string rawSearchString)
    {
        bool hasString = !string.IsNullOrEmpty(rawSearchString);
        // Short-circuiting means lastSearchValue is only written by the parse when there is a
        // string and a property.
        bool canParse = hasString && 
            selectedProperty != null && 
            ValueDataParser.TryParseValue(rawSearchString, selectedProperty.ValueType, out lastSearchValue);
        // Filter in memory only when the accessor came from an unfiltered request, is complete and
        // fits in one page: with 50 per page and 30 complete values, no request is sent.
        bool hasAllValuesHere = accessor != null && 
            string.IsNullOrEmpty(accessor.RequestSourceString) && 
            accessor.IsComplete && 
            accessor.ValuesCount < picker.Params.MaxElementsOnPage;

        if (selectedProperty == null)
        {
            TryStopLoaders();
            picker.Clear(true);
            UnityEngine.Debug.LogError("cannot search values picker - no selected property");
        }
        else if (!hasString)
        {
            if (hasAllValuesHere)
            {
                picker.ClearLocalFilter();
                lastSearchValue = null;
            }
            else
            {
                TryGetQuickValuesAccess();
            }
        }
        else if (!canParse)
        {
            lastSearchValue = null;
            RefreshPickerWithSearchError();
        }
        else
        {
            var formattedString = UnitsConverter.FormatValueToInputString(lastSearchValue.Value);
            if (hasAllValuesHere)
            {
                picker.ProcessFilterLocally(formattedString, lastSearchValue, GetCaptionForNewItem());
            }
            else
            {
                TryGetSearchValuesAccess(formattedString);
                // The typed value's item is shown at once while the delayed search is still
                // pending.
                picker.RefreshNewItem(lastSearchValue, GetCaptionForNewItem(), true);
            }
        }
    }

    void Picker_OnLoadMoreRequest()
    {
        TryStopLoaders();

        if (accessor == null)
        {
            UnityEngine.Debug.LogError("Cannot load more - no accessor (should not come here)");
            return;
        }

        if (accessor.IsComplete)
        {
            // Pages wrap: with 50 per page and 120 values, page 0 goes to 1 (120 > 50), 1 goes to
            // 2 (120 > 100), and 2 returns to 0 (120 > 150 fails).
            if (accessor.ValuesCount > (currentPageId + 1) * picker.Params.MaxElementsOnPage)
                ++currentPageId;
            else
                currentPageId = 0;

            RefreshPickerByCurrentPage();
        }
        else
        {
            // An incomplete accessor is fetched again the same way it was made: a full load with
            // no timeout, or the same search string.
            if (string.IsNullOrEmpty(accessor.RequestSourceString))
                TryGetAllValuesAccess();
            else
                TryGetSearchValuesAccess(accessor.RequestSourceString);
        }
    }

    void TryStopLoaders()
    {
        if (currentLoader != null)
        {
            currentLoader.Cancel();
            currentLoader = null;
        }
    }

    void TryGetQuickValuesAccess()
    {
        // A quick load shows unfiltered values, so the search value is dropped; the search path
        // below keeps it.
        picker.Clear(true);
        lastSearchValue = null;
        TryStopLoaders();
        currentLoader = new DelayedCall()
            .WaitUntilTrue(() => !dataSource.IsBusy)
            .Start(GetQuickValuesAccess);
    }

    void GetQuickValuesAccess()
    {
        // Only the quick load passes a timeout; the full load uses the default of 0.
        GetValuesAccess(picker.Params.QuickRequestTimeoutSeconds);
    }

    void TryGetAllValuesAccess()
    {
        picker.Clear(true);
        lastSearchValue = null;
        TryStopLoaders();
        currentLoader = new DelayedCall()
            .WaitUntilTrue(() => !dataSource.IsBusy)
            .Start(GetAllValuesAccess);
    }

    void GetAllValuesAccess()
    {
        GetValuesAccess();
    }

    void TryGetSearchValuesAccess(string searchString)
    {
        picker.Clear(false);
        TryStopLoaders();
        // Each new search cancels the previous wait, so rapid typing restarts the delay and only
        // the last string is requested.
        currentLoader = new DelayedCall()
            .WaitSeconds(picker.Params.SearchRequestDelaySeconds)
            .WaitUntilTrue(() => !dataSource.IsBusy)
            .Start(() => GetSearchValuesAccess(searchString));
    }

    void GetSearchValuesAccess(string searchString)
    {
        picker.ShowLoading();
        // Replaces the DelayedCall in currentLoader, so TryStopLoaders now cancels the request
        // itself.
        TreeModelCancelation cancelable = new TreeModelCancelation();
        currentLoader = cancelable;
        dataSource.TryGetValuesAccessBySearch(searchString, selectedProperty, HandleSearchValuesAccessGained, cancelable);
    }

    void HandleSearchValuesAccessGained(IValuesAccessor accessor, TreeModelCancelation cancelation)
    {
        // Results from an older, replaced request are ignored.
        if (currentLoader == cancelation)
        {
            HandleValuesAccessGained(accessor, cancelation);

            // This runs after the accessor is applied, so the search error or new item is laid
            // over the refreshed list.
            if (lastSearchValue == null)
                RefreshPickerWithSearchError();
            else
                picker.RefreshNewItem(lastSearchValue, GetCaptionForNewItem(), true);
        }
    }
    
    void GetValuesAccess(double timeoutSeconds = 0)
    {
        picker.ShowLoading();
        TreeModelCancelation cancelable = new TreeModelCancelation();
        currentLoader = cancelable;
        dataSource.TryGetAllValuesAccess(selectedProperty, HandleValuesAccessGained, cancelable, timeoutSeconds);
    }

    void HandleValuesAccessGained(IValuesAccessor accessor, TreeModelCancelation cancelation)
    {
        if (currentLoader == cancelation)
        {
            // Cleared so a later TryStopLoaders does not cancel a finished request.
            currentLoader = null;

            this.accessor = accessor;
            // A new accessor always starts from the first page.
            currentPageId = 0;
            RefreshPickerByCurrentPage();
        }
    }

    List<ValueData> GetCurrentPageFromAccessor()
    {
        List<ValueData> currentList = new List<ValueData>();
        // With no accessor this returns an empty list; otherwise it reads one page starting at
        // currentPageId times the page size.
        accessor?.Get(currentList, currentPageId * picker.Params.MaxElementsOnPage, picker.Params.MaxElementsOnPage);
        return currentList;
    }

    void RefreshPickerByCurrentPage()
    {
        var currentList = GetCurrentPageFromAccessor();
        int startIndex = currentPageId * picker.Params.MaxElementsOnPage;
        // The end index is inclusive and clamped to the last value: page 2 of 50 with 120 values
        // gives 100..149, clamped to 119; with no values it becomes -1.
        int endIndex = startIndex + picker.Params.MaxElementsOnPage - 1;
        if (endIndex > accessor.ValuesCount - 1)
            endIndex = accessor.ValuesCount - 1;

        picker.RefreshItems(currentList, newValues, currentSelectedValues, lastSearchValue, accessor.IsComplete, startIndex, endIndex, accessor.ValuesCount);
        picker.RefreshItemsInteractability(HasMaximumSelectedValues);
    }

    void RefreshPickerWithSearchError()
    {
        string parserErrorText = ValueDataParser.GetParserErrorCaption(selectedProperty.ValueType);
        picker.ProcessFilterError(parserErrorText);
    }

    string GetCaptionForNewItem()
    {
        string caption = null;

        if (lastSearchValue != null)
        {
            AttribBase.ValueType type = lastSearchValue.Value.Type;
            long longValue = lastSearchValue.Value.Long;
            double doubleValue = lastSearchValue.Value.Double;
            // New-item captions use this fixed accuracy rather than the DecimalPrecision setting,
            // with units taken from the current converter settings.
            MeterAccuracyEnum accuracy = MeterAccuracyEnum.METER_0000001;

            switch (type)
            {
                case AttribBase.ValueType.Bool:
                    // Any positive stored long counts as true.
                    caption = UnitsConverter.FormatBoolToString(longValue > 0);
                    break;
                case AttribBase.ValueType.DateTime:
                    caption = UnitsConverter.FormatDateToString(longValue);
                    break;
                case AttribBase.ValueType.Double:
                    caption = UnitsConverter.FormatDoubleToString(doubleValue, accuracy);
                    break;
                case AttribBase.ValueType.DoubleLength:
                    caption = UnitsConverter.FormatLengthToString(doubleValue, UnitsConverter.CurrentLinearUnits, accuracy, UnitsConverter.CurrentFractionPrecision, true);
                    break;
                case AttribBase.ValueType.DoubleAngle:
                    caption = UnitsConverter.FormatAngleToString(doubleValue, UnitsConverter.CurrentAngularUnits, accuracy, true);
                    break;
                case AttribBase.ValueType.DoubleArea:
                    caption = UnitsConverter.FormatAreaFeetToString(doubleValue, UnitsConverter.CurrentLinearUnits, accuracy, true);
                    break;
                case AttribBase.ValueType.DoubleVolume:
                    caption = UnitsConverter.FormatVolumeToString(doubleValue, UnitsConverter.CurrentLinearUnits, accuracy, true);
                    break;
                default:
                    // Types with no case above fall back to the value's own ToString.
                    caption = lastSearchValue.Value.ToString();
                    break;
            }
        }

        return caption;
    }
}
