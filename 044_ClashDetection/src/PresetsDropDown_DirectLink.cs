/*
 * Keeps a preset drop-down in step with the issue filter host. Picking an item applies its preset.
 * While attached, each filter change rebuilds the list from a fresh copy of the host's presets.
 * AttachToFiltersAndRefresh and DetachFromFiltersAndClear open and close that subscription.
 */
using aux;
using issue.filter;

public class PresetsDropDown_DirectLink : PresetsDropDown
{
    private IssueFilteringHost issueFilters;
    private int dropDownVisibleItems = 8;

    protected override void Awake()
    {
        base.Awake();
        issueFilters = LSingleton<IssueFilteringHost>.Instance;
        OnUserSelectedItem += ComboBoxListBulder_OnUserSelectedItem;
    }

    private void ComboBoxListBulder_OnUserSelectedItem()
    {
        issue.PresetCore preset = SelectedItem?.core;
        if (preset != null)
            issueFilters.ApplyPreset(preset);
    }

    public void AttachToFiltersAndRefresh()
    {
        // Removing the handler before adding it keeps repeated attach calls from stacking
        // duplicate handlers.
        issueFilters.OnFiltersChanged -= IssueFiltes_OnFilterValueChanged;
        issueFilters.OnFiltersChanged += IssueFiltes_OnFilterValueChanged;
        Refresh();
    }

    public void DetachFromFiltersAndClear()
    {
        issueFilters.OnFiltersChanged -= IssueFiltes_OnFilterValueChanged;
        Clear();
    }

    private void IssueFiltes_OnFilterValueChanged() { Refresh(); }

    private void Refresh()
    {
        Clear();

        var presets = issueFilters.GetCopyOfCurrentPresets(out int selectedIndex)
                    .ConvertAll(core => new PresetForDropDown(core));

        int index = selectedIndex;
        // A negative index means no listed preset is selected, so a custom-filter entry is
        // inserted first and selected. For example, index -1 with presets [A, B] gives [Custom, A,
        // B] with index 0.
        if (index < 0)
        {
            presets.Insert(0, new PresetForDropDown(aux.UserText.CustomFilter));
            index = 0;
        }

        Refresh(presets, dropDownVisibleItems, index, false);
    }
}
