/*
 * Exposes two bindable dependency properties for the control's markup to display: a config file
 * path string and a list of global settings changes, both null until bound.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;


namespace SharedGui.Scheduler.Controls;

public partial class GlobalSettingsChangesControl : UserControl
{
    public GlobalSettingsChangesControl()
    {
        InitializeComponent();
    }

    public static readonly DependencyProperty ConfigFilePathProperty = DependencyProperty.Register(
        nameof(ConfigFilePath), typeof(string), typeof(GlobalSettingsChangesControl), new PropertyMetadata(null));

    public string ConfigFilePath
    {
        get => (string)GetValue(ConfigFilePathProperty);
        set => SetValue(ConfigFilePathProperty, value);
    }

    /// <summary>
    /// Typed as the non-generic IList, so a list of any element type can be bound.
    /// </summary>
    public static readonly DependencyProperty GlobalSettingsChangesProperty = DependencyProperty.Register(
        nameof(GlobalSettingsChanges), typeof(IList), typeof(GlobalSettingsChangesControl), new PropertyMetadata(null));

    public IList GlobalSettingsChanges
    {
        get => (IList)GetValue(GlobalSettingsChangesProperty);
        set => SetValue(GlobalSettingsChangesProperty, value);
    }
}
