/*
 * Passes a click on an advanced option check box to the settings view model, along with the option
 * the box is bound to and its new checked state.
 */
using System.Windows;
using System.Windows.Controls;
using SharedGui.Scheduler.ViewModels;

namespace SharedGui.Scheduler.Controls;

public partial class ImportSettingsControl : UserControl
{
    public ImportSettingsControl()
    {
        InitializeComponent();
    }
    
    private void AdvancedOptionCheckBox_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox)
        {
            return;
        }

        if (checkBox.DataContext is not AdvancedPublishOptionViewModel advancedOptionVm)
        {
            return;
        }

        if (DataContext is not ImportSettingsViewModel vm)
        {
            return;
        }

        // An indeterminate box (IsChecked null) is passed as false.
        vm.SetAdvancedOptionValue(advancedOptionVm, checkBox.IsChecked == true);
    }
}
