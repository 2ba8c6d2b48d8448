// Stand-in for WPF's PresentationFramework binding contracts (System.Windows.Data.IValueConverter,
// IMultiValueConverter, Binding.DoNothing) so the converters load and run under Mono in the tests, and
// System.Windows.Application (below).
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
    }
}
