/*
 * Drives CategoryPicker from a PropertyConditionDataSource. Opening the dropdown reloads all
 * categories and closing it cancels work; search requests are either filtered locally or sent as a
 * property search, depending on text length. At most one ICancelable is tracked in currentLoader,
 * and each result callback checks that its cancelation token is still currentLoader, so results
 * from superseded requests are dropped.
 */
using loader;
using System.Collections.Generic;

public class CategoryPickerDataLoader
{
    private PropertyConditionDataSource dataSource;
    private CategoryPicker picker;
    private ICancelable currentLoader;

    public CategoryData current => picker.current;

    public CategoryPickerDataLoader(CategoryPicker picker, PropertyConditionDataSource dataSource)
    {
        this.picker = picker;
        this.dataSource = dataSource;
        picker.OnExpandedChanged += CategoryPicker_OnExpandedChanged;
        picker.OnSearchRequest += CategoryPicker_OnSearchRequest;
    }

    public void Select(CategoryData category)
    {
        picker.Select(category);
    }

    private void CategoryPicker_OnExpandedChanged(bool isExpanded)
    {
        if(isExpanded)
            TryLoadAllCategories();
        else
            TryStopLoaders();
    }

    private void CategoryPicker_OnSearchRequest(string value)
    {
        if(value.Length < picker.Params.SearchRequestCharacterThreshold)
            ProcessFilterLocally(value);
        else
            TrySearchForPairs(value);
    }

    private void TryStopLoaders()
    {
        if(currentLoader != null)
        {
            currentLoader.Cancel();
            currentLoader = null;
        }
    }

    /// <summary>
    /// Removes pair rows, filters the already loaded rows and cancels any in-flight search so its
    /// results cannot arrive later.
    /// </summary>
    private void ProcessFilterLocally(string value)
    {
        picker.RefreshPairsData(null, false);
        picker.ProcessFilter(value, true);
        TryStopLoaders();
    }

    /// <summary>
    /// Clears first so AddCategoriesData does not append to old rows, then waits until the data
    /// source is no longer busy.
    /// </summary>
    private void TryLoadAllCategories()
    {
        picker.Clear();
        TryStopLoaders();
        currentLoader = new aux.DelayedCall(coroutineHost: null)
            .WaitUntilTrue(() => dataSource.IsBusy == false)
            .Start(LoadAllCategories);
    }

    /// <summary>
    /// Filters the existing rows at once without reordering; the request itself waits the delay
    /// again plus until the data source is idle.
    /// </summary>
    private void TrySearchForPairs(string value)
    {
        picker.ProcessFilter(value, false);
        TryStopLoaders();
        currentLoader = new aux.DelayedCall(coroutineHost: null)
            .WaitSeconds(picker.Params.SearchRequestDelaySeconds)
            .WaitUntilTrue(() => dataSource.IsBusy == false)
            .Start(() => SearchForProperties(value));
    }

    /// <summary>
    /// currentLoader now points to the request token, so TryStopLoaders cancels the data-source
    /// request instead of the finished delayed call.
    /// </summary>
    private void LoadAllCategories()
    {
        picker.ShowLoading();

        TreeModelCancelation cancelation = new TreeModelCancelation();
        currentLoader = cancelation;
        dataSource.GetAllCategories(HandleCategoriesLoaded, cancelation);
    }

    private void SearchForProperties(string searchStr)
    {
        picker.ShowLoading();

        TreeModelCancelation cancelation = new TreeModelCancelation();
        currentLoader = cancelation;
        dataSource.GetPropertiesBySearch(searchStr, HandlePropertiesSearched, cancelation);
    }

    /// <summary>
    /// A mismatch means the request was cancelled or replaced, and its result is ignored.
    /// </summary>
    private void HandleCategoriesLoaded(List<CategoryData> allCategories, TreeModelCancelation cancelation)
    {
        if(currentLoader == cancelation)
        {
            currentLoader = null;
            List<CategoryData> recentCategories = dataSource.GetRecentCategories();
            picker.AddCategoriesData(recentCategories, allCategories);
        }
    }

    private void HandlePropertiesSearched(List<PropertyData> properties, TreeModelCancelation cancelation)
    {
        if(currentLoader == cancelation)
        {
            currentLoader = null;
            picker.RefreshPairsData(properties, true);
        }
    }
}
