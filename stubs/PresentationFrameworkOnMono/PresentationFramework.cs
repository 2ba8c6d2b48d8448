// Stand-in for WPF's PresentationFramework binding contracts (System.Windows.Data.IValueConverter,
// IMultiValueConverter, Binding.DoNothing) so the converters load and run under Mono in the tests,
// System.Windows.Application (below) and the Microsoft.Win32 file dialogs at the end.
using System;
using System.Globalization;

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public interface IMultiValueConverter
    {
        object Convert(object[] values, Type targetType, object parameter, CultureInfo culture);
        object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture);
    }

    public class Binding
    {
        /// <summary>Returned by a converter to leave the target (or source) unchanged.</summary>
        public static readonly object DoNothing = new object();
    }
}

// The application class the windowless WPF importers (031's App) derive from, so their App type loads under
// Mono in the tests (031's import reads App.parent_transform): the start/exit hooks and shutdown only.
namespace System.Windows
{
    public enum ShutdownMode { OnLastWindowClose, OnMainWindowClose, OnExplicitShutdown }

    public class StartupEventArgs : EventArgs
    {
        public string[] Args { get; internal set; } = new string[0];
    }

    public class ExitEventArgs : EventArgs
    {
        public int ApplicationExitCode { get; set; }
    }

    public class Application
    {
        public Application() { if (Current == null) Current = this; }
        public static Application Current { get; private set; }
        public ShutdownMode ShutdownMode { get; set; }
        protected virtual void OnStartup(StartupEventArgs e) { }
        protected virtual void OnExit(ExitEventArgs e) { }
        public void Shutdown(int exitCode) => OnExit(new ExitEventArgs { ApplicationExitCode = exitCode });
        public void Shutdown() => Shutdown(0);
    }
}

// WPF's message box (the AutoCAD plug-in, 011, warns with it), shown through the Windows Forms one; the enum
// values are WPF's (the same numbers as the Windows Forms ones).
namespace System.Windows
{
    public enum MessageBoxButton { OK = 0, OKCancel = 1, YesNoCancel = 3, YesNo = 4 }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
            => (MessageBoxResult)System.Windows.Forms.MessageBox.Show(messageBoxText, caption, (System.Windows.Forms.MessageBoxButtons)button);
    }
}

namespace Microsoft.Win32
{
    // The WPF file dialogs (Microsoft.Win32.OpenFileDialog/SaveFileDialog) the Navisworks plug-in (024)
    // opens: shown through the Windows Forms dialogs.
    public abstract class CommonDialog
    {
        public abstract bool? ShowDialog();
    }

    public abstract class FileDialog : CommonDialog
    {
        public string DefaultExt { get; set; } = "";
        public string Filter { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Title { get; set; } = "";
        public string InitialDirectory { get; set; } = "";
        public bool CheckFileExists { get; set; } = true;
        public bool Multiselect { get; set; }
        protected abstract System.Windows.Forms.FileDialog Create();
        public override bool? ShowDialog()
        {
            using (var d = Create())
            {
                d.DefaultExt = DefaultExt; d.Filter = Filter; d.FileName = FileName; d.Title = Title; d.InitialDirectory = InitialDirectory;
                var ok = d.ShowDialog() == System.Windows.Forms.DialogResult.OK;
                if (ok) FileName = d.FileName;
                return ok;
            }
        }
    }

    public sealed class OpenFileDialog : FileDialog
    {
        protected override System.Windows.Forms.FileDialog Create() => new System.Windows.Forms.OpenFileDialog();
        public System.IO.Stream OpenFile() => System.IO.File.OpenRead(FileName);
    }

    public sealed class SaveFileDialog : FileDialog
    {
        protected override System.Windows.Forms.FileDialog Create() => new System.Windows.Forms.SaveFileDialog();
        public System.IO.Stream OpenFile() => System.IO.File.Create(FileName);
    }
}
