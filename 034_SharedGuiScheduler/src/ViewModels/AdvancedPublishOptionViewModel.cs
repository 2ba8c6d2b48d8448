/*
 * Pairs one advanced publish option with a check box state read from ExportParams, and writes
 * changes back to those parameters.
 */
using SharedGui.ViewModels;
using vim;
using vimexp;

namespace SharedGui.Scheduler.ViewModels;

public class AdvancedPublishOptionViewModel : BaseViewModel
{
    public AdvancedPublishOptionViewModel(AdvancedPublishOption advancedPublishOption, ExportParams exportParams)
    {
        AdvancedPublishOption = advancedPublishOption;
        // Unchecked when the parameters or their persistent options are null; otherwise the option
        // reads its value.
        IsChecked = exportParams?.persistent_options != null && advancedPublishOption.GetValue(exportParams);
    }

    public AdvancedPublishOption AdvancedPublishOption { get; }

    private bool _isChecked;

    public bool IsChecked
    {
        get => _isChecked;
        set => SetField(ref _isChecked, value);
    }

    public void SetAdvancedOptionValue(ExportParams exportParams, bool value)
    {
        AdvancedPublishOption.SetValue(exportParams, value);
        IsChecked = value;
    }
}
