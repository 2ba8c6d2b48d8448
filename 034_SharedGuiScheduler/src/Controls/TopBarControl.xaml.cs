/*
 * Code-behind for the top bar. It exposes a TopBarType, Default unless set, as a dependency
 * property. Each time the data context becomes a TopBarViewModel, it asks that view model to load
 * user data and then device data.
 */
using System.Windows;
using System.Windows.Controls;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.ViewModels;
using TopBarViewModel = SharedGui.Scheduler.ViewModels.TopBarViewModel;

namespace SharedGui.Scheduler.Controls;

public partial class TopBarControl
{
    public static readonly DependencyProperty TypeProperty = DependencyProperty.Register(nameof(Type), typeof(TopBarType),
        typeof(TopBarControl), new PropertyMetadata(TopBarType.Default));

    public TopBarControl()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private TopBarViewModel? ViewModel => DataContext as TopBarViewModel;

    public TopBarType Type
    {
        get => (TopBarType)GetValue(TypeProperty);
        set => SetValue(TypeProperty, value);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Nothing is loaded when the new data context is not a TopBarViewModel.
        ViewModel?.LoadUserData();
        ViewModel?.LoadDevice();
    }
}
