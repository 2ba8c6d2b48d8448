/*
 * Feeds a PropertyPicker from a PropertyConditionDataSource, using two modes. When a category is
 * selected, opening the picker loads that category's properties plus its recent ones, and typing
 * filters the loaded rows locally. Without a category, typing starts a delayed server search once
 * the text reaches the character threshold; shorter text shows a hint instead. currentLoader first
 * holds the delayed call and then the request's cancellation token. Responses are applied only
 * while they still match it, so a collapse or newer request discards older results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

public class PropertyPickerDataLoader
{
    public PropertyData current => picker.current;

    private PropertyConditionDataSource dataSource;
    private PropertyPicker picker;
    private loader.ICancelable currentLoader;
    private CategoryData selectedCategory;

    public PropertyPickerDataLoader(PropertyPicker picker, PropertyConditionDataSource dataSource)
    {
        this.picker = picker;
        this.dataSource = dataSource;
        // Subscribed once in the constructor; this class never unsubscribes.
        picker.OnExpandedChanged += Picker_OnExpandedChanged; 
        picker.OnSearchRequest += Picker_OnSearchRequest;
    }

    public void SetSelectedCategory(CategoryData category)
    {
        this.selectedCategory = category;
    }

    public void Select(PropertyData property)
    {
        picker.Select(property);
    }

    private void Picker_OnExpandedChanged(bool isExpanded)
    {
        if(isExpanded)
        {
            // With no category there is nothing to load on open, so the picker shows the
            // minimum-length hint and waits for typing.
            if(selectedCategory == null)
            {
                picker.Clear();
                ShowPickerHintAboutCharacterThreshold();
                return;
            }

            TryLoadAllProperties();

            picker.ShowSearchHint(null);
        }
        else
        {
            // Closing cancels any pending or running request and hides the loading indicator.
            TryStopLoaders();

            picker.ShowSearchHint(null);
        }
    }

    private void Picker_OnSearchRequest(string searchString)
    {
        if(selectedCategory == null)
        {
            // With the default threshold of 3, typing "ab" clears the list, shows the hint and
            // cancels any pending search, while "abc" schedules a new search.
            if(searchString.Length >= picker.Params.SearchRequestCharacterThreshold)
            {
                TrySearchProperties(searchString);
                picker.ShowSearchHint(null);
            }
            else
            {
                picker.ClearListAndRefresh(false);
                ShowPickerHintAboutCharacterThreshold();
                TryStopLoaders();
            }
        }
        else
        {
            picker.ProcessFilter(searchString);
            picker.ShowSearchHint(null);
        }
    }

    private void ShowPickerHintAboutCharacterThreshold()
    {
        picker.ShowSearchHint(String.Format(aux.UserText.EnterXSymbolsFormat, picker.Params.SearchRequestCharacterThreshold));
    }

    private void TryStopLoaders()
    {
        if (currentLoader != null)
        {
            currentLoader.Cancel();
            currentLoader = null;
        }

        picker.ShowLoading(false);
    }

    private void TryLoadAllProperties()
    {
        picker.Clear();
        TryStopLoaders();
        // The load starts only once the data source is no longer busy.
        currentLoader = new aux.DelayedCall(null).WaitUntilTrue(() => !dataSource.IsBusy).Start(LoadAllProperties);
    }

    private void TrySearchProperties(string value)
    {
        picker.ClearListAndRefresh(false);
        TryStopLoaders();
        // Each new keystroke cancels the previous delayed call, so only input that stays unchanged
        // for the delay reaches the data source.
        currentLoader = new aux.DelayedCall(null).WaitSeconds(picker.Params.SearchRequestDelaySeconds).WaitUntilTrue(() => !dataSource.IsBusy).Start(() => SearchForProperties(value));
    }

    private void LoadAllProperties()
    {
        picker.ShowLoading(true);

        var cancelation = new TreeModelCancelation();
        // Replacing the delayed call with this token lets TryStopLoaders cancel the request
        // itself.
        currentLoader = cancelation;

        dataSource.GetAllProperties(selectedCategory, HandlePropertiesLoaded, cancelation);
    }

    private void SearchForProperties(string searchStr)
    {
        picker.ShowLoading(true);

        var cancelation = new TreeModelCancelation();
        currentLoader = cancelation;

        dataSource.GetPropertiesBySearch(searchStr, HandlePropertiesSearched, cancelation);
    }

    private void HandlePropertiesLoaded(List<PropertyData> allProperties, TreeModelCancelation cancelation)
    {
        // A response whose token is no longer current comes from a cancelled or superseded request
        // and is dropped.
        if (currentLoader == cancelation)
        {
            currentLoader = null;
            var recentProperties = dataSource.GetRecentProperties(selectedCategory);
            picker.Refresh(allProperties, recentProperties);
        }
    }

    private void HandlePropertiesSearched(List<PropertyData> properties, TreeModelCancelation cancelation)
    {
        if (currentLoader == cancelation)
        {
            currentLoader = null;
            picker.Refresh(properties, showAsPair: true);
        }
    }
}
