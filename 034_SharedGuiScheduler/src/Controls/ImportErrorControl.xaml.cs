/*
 * Code-behind for a user control that holds a list of strings in a dependency property for its
 * markup to bind to.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SharedGui.Scheduler.Controls;

public partial class ImportErrorControl : UserControl
{
    public ImportErrorControl() => InitializeComponent();

    public static readonly DependencyProperty ImportFilePathProperty = DependencyProperty.Register(nameof(ImportFilePath),
        typeof(IList<string>), typeof(ImportErrorControl), new PropertyMetadata());

    public IList<string> ImportFilePath
    {
        get => (IList<string>)GetValue(ImportFilePathProperty);
        // The init accessor lets the list be set only in an object initializer, not after
        // construction.
        init => SetValue(ImportFilePathProperty, value);
    }
}
