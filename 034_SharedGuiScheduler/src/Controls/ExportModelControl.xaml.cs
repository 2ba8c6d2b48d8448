using SharedGui.CustomControls;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

#nullable enable
namespace SharedGui.Scheduler.Controls
{
  public class ExportModelControl : UserControl, IComponentConnector
  {
    private bool _contentLoaded;

    public ExportModelControl() => this.InitializeComponent();

    public event EventHandler? Unlinking;

    private void UnlinkButton_OnClick(object sender, RoutedEventArgs e)
    {
      EventHandler? unlinking = this.Unlinking;
      if (unlinking == null)
        return;
      unlinking((object) this, EventArgs.Empty);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "8.0.16.0")]
    public void InitializeComponent()
    {
      if (this._contentLoaded)
        return;
      this._contentLoaded = true;
      Application.LoadComponent((object) this, new Uri("/SharedGui.Scheduler;component/controls/exportmodelcontrol.xaml", UriKind.Relative));
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "8.0.16.0")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    void IComponentConnector.Connect(int connectionId, object target)
    {
      if (connectionId == 1)
        ((ButtonBase) (SimpleButton) target).Click += new RoutedEventHandler(this.UnlinkButton_OnClick);
      else
        this._contentLoaded = true;
    }
  }
}
