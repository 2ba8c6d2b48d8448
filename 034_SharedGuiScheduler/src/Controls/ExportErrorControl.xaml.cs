using Scheduler.Library.Tasks.Helpers;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

#nullable enable
namespace SharedGui.Scheduler.Controls
{
  public class ExportErrorControl : UserControl, IComponentConnector
  {
    public static readonly DependencyProperty ExportTasksProperty = DependencyProperty.Register(nameof (ExportTasks), typeof (IList<ExportResult>), typeof (ExportErrorControl), new PropertyMetadata((object) null));
    private bool _contentLoaded;

    public ExportErrorControl() => this.InitializeComponent();

    public IList<ExportResult> ExportTasks
    {
      get => (IList<ExportResult>) this.GetValue(ExportErrorControl.ExportTasksProperty);
      init => this.SetValue(ExportErrorControl.ExportTasksProperty, (object) value);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "8.0.16.0")]
    public void InitializeComponent()
    {
      if (this._contentLoaded)
        return;
      this._contentLoaded = true;
      Application.LoadComponent((object) this, new Uri("/SharedGui.Scheduler;component/controls/exporterrorcontrol.xaml", UriKind.Relative));
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "8.0.16.0")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    void IComponentConnector.Connect(int connectionId, object target)
    {
      this._contentLoaded = true;
    }
  }
}
