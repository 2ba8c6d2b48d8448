// Stand-in for WPF's PresentationFramework binding contracts (System.Windows.Data.IValueConverter,
// IMultiValueConverter, Binding.DoNothing, CollectionViewGroup) so the converters load and run under Mono in the tests,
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

    /// <summary>A group of a collection view's items (the upcoming runs grouped by day), named by its key.</summary>
    public abstract class CollectionViewGroup
    {
        protected CollectionViewGroup(object name) { Name = name; }
        public object Name { get; }
        public abstract bool IsBottomLevel { get; }
    }

    public class Binding
    {
        /// <summary>Returned by a converter to leave the target (or source) unchanged.</summary>
        public static readonly object DoNothing = new object();
    }
}

// The application class the windowless WPF importers (031's App) derive from, so their App type loads under
// Mono in the tests (031's import reads App.parent_transform): the start/exit hooks and shutdown; MainWindow,
// Windows and Resources for the windows below.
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

    public class Application : System.Windows.Threading.DispatcherObject
    {
        public Application() { if (Current == null) Current = this; }
        public static Application Current { get; private set; }
        public ShutdownMode ShutdownMode { get; set; }
        public Window MainWindow { get; set; }
        /// <summary>The application's windows that are open (created and not closed).</summary>
        public WindowCollection Windows { get; } = new WindowCollection();
        /// <summary>Application-wide resources (App.xaml's merged dictionaries): the last place FindResource looks.</summary>
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public object FindResource(object resourceKey) => TryFindResource(resourceKey) ?? throw new ResourceReferenceKeyNotFoundException($"'{resourceKey}' resource not found.", resourceKey);
        public object TryFindResource(object resourceKey) => Resources[resourceKey];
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

// Elements and windows without a screen, for the shared modal dialog (010's ModalDialog and the views that open it):
// properties hold their values and nothing is drawn. ShowDialog runs the thread's dispatcher until the window is
// closed, as WPF's does, so work queued on the dispatcher (a button's command) runs while the dialog is open; a
// dialog still open when the dispatcher has nothing else to do is closed without a result, as if by its title
// bar, because no one can answer it.
namespace System.Windows
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Windows.Threading;

    public struct Thickness
    {
        public Thickness(double uniformLength) { Left = Top = Right = Bottom = uniformLength; }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public class Style
    {
        public Style() { }
        public Style(Type targetType) { TargetType = targetType; }
        public Type TargetType { get; set; }
    }

    public class ResourceDictionary : IEnumerable
    {
        private readonly Dictionary<object, object> _items = new Dictionary<object, object>();
        /// <summary>The value under the key, or null when there is none.</summary>
        public object this[object key]
        {
            get => _items.TryGetValue(key, out var value) ? value : null;
            set => _items[key] = value;
        }
        public void Add(object key, object value) => _items.Add(key, value);
        public bool Contains(object key) => _items.ContainsKey(key);
        public void Remove(object key) => _items.Remove(key);
        public int Count => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class ResourceReferenceKeyNotFoundException : InvalidOperationException
    {
        public ResourceReferenceKeyNotFoundException(string message, object resourceKey) : base(message) { Key = resourceKey; }
        public object Key { get; }
    }

    public class FrameworkPropertyMetadata : UIPropertyMetadata
    {
        public FrameworkPropertyMetadata() { }
        public FrameworkPropertyMetadata(object defaultValue) : base(defaultValue) { }
        public FrameworkPropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback) : base(defaultValue, propertyChangedCallback) { }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty DefaultStyleKeyProperty =
            DependencyProperty.Register("DefaultStyleKey", typeof(object), typeof(FrameworkElement), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty DataContextProperty =
            DependencyProperty.Register("DataContext", typeof(object), typeof(FrameworkElement), new FrameworkPropertyMetadata(null));

        public object DataContext
        {
            get => GetValue(DataContextProperty);
            set => SetValue(DataContextProperty, value);
        }

        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public double MinWidth { get; set; }
        public double MinHeight { get; set; }
        public double MaxWidth { get; set; } = double.PositiveInfinity;
        public double MaxHeight { get; set; } = double.PositiveInfinity;
        public Style Style { get; set; }
        public string Name { get; set; } = "";
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public bool IsLoaded { get; protected set; }

        /// <summary>The element's own resources first, then the application's; throws when neither has the key.</summary>
        public object FindResource(object resourceKey)
            => TryFindResource(resourceKey) ?? throw new ResourceReferenceKeyNotFoundException($"'{resourceKey}' resource not found.", resourceKey);

        public object TryFindResource(object resourceKey) => Resources[resourceKey] ?? Application.Current?.TryFindResource(resourceKey);

        /// <summary>No template is applied without a screen, so no named part is found.</summary>
        protected DependencyObject GetTemplateChild(string childName) => null;

        public virtual void OnApplyTemplate() { }
    }

    public enum ResizeMode { NoResize, CanMinimize, CanResize, CanResizeWithGrip }
    public enum WindowStartupLocation { Manual, CenterScreen, CenterOwner }

    public class WindowCollection : ICollection
    {
        private readonly List<Window> _windows = new List<Window>();
        internal void Add(Window window) { lock (_windows) _windows.Add(window); }
        // by reference: Mono's DependencyObject.Equals is not implemented
        internal void Remove(Window window) { lock (_windows) _windows.RemoveAll(w => ReferenceEquals(w, window)); }
        public Window this[int index] { get { lock (_windows) return _windows[index]; } }
        public int Count { get { lock (_windows) return _windows.Count; } }
        public bool IsSynchronized => false;
        public object SyncRoot => _windows;
        public void CopyTo(Window[] array, int index) { lock (_windows) _windows.CopyTo(array, index); }
        void ICollection.CopyTo(Array array, int index) { lock (_windows) ((ICollection)_windows).CopyTo(array, index); }
        public IEnumerator GetEnumerator() { lock (_windows) return _windows.ToArray().GetEnumerator(); }
    }

    public class Window : System.Windows.Controls.ContentControl
    {
        private DispatcherFrame _dialogFrame;
        private Dispatcher _dialogDispatcher;
        private bool? _dialogResult;
        private bool _shown;
        private bool _closed;

        public Window()
        {
            Application.Current?.Windows.Add(this);
        }

        public string Title { get; set; }
        public Window Owner { get; set; }
        public bool ShowInTaskbar { get; set; } = true;
        public bool Topmost { get; set; }
        public ResizeMode ResizeMode { get; set; } = ResizeMode.CanResize;
        public SizeToContent SizeToContent { get; set; }
        public WindowStartupLocation WindowStartupLocation { get; set; }
        public System.Windows.Shell.TaskbarItemInfo TaskbarItemInfo { get; set; }
        /// <summary>Without a screen no window gets the focus.</summary>
        public bool IsActive => false;

        public event EventHandler Closed;

        protected override bool IsShown => _shown;

        /// <summary>Setting a result closes the dialog; only a window shown by ShowDialog takes one.</summary>
        public bool? DialogResult
        {
            get => _dialogResult;
            set
            {
                if (_dialogFrame == null)
                    throw new InvalidOperationException("DialogResult can be set only after Window is created and shown as dialog.");
                if (_dialogResult == value) return;
                _dialogResult = value;
                if (value != null) Close();
            }
        }

        /// <summary>Shows the window as a dialog and returns, once it is closed, the result it was given.</summary>
        public bool? ShowDialog()
        {
            if (_closed || _shown)
                throw new InvalidOperationException("ShowDialog can be called only on a window that is not open or closed.");
            _dialogFrame = new DispatcherFrame();
            _shown = true;
            IsLoaded = true;
            _dialogDispatcher = Dispatcher.CurrentDispatcher;
            // runs only once nothing else is queued: no one is there to answer the dialog
            _dialogDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() => { if (_shown) Close(); }));
            Dispatcher.PushFrame(_dialogFrame);
            return _dialogResult;
        }

        /// <summary>Without a screen, activation has nothing to bring to the front.</summary>
        public bool Activate() => false;

        public void Close()
        {
            if (_closed) return;
            _closed = true;
            _shown = false;
            IsLoaded = false;
            Application.Current?.Windows.Remove(this);
            if (Application.Current?.MainWindow == this) Application.Current.MainWindow = null;
            Closed?.Invoke(this, EventArgs.Empty);
            if (_dialogFrame != null)
            {
                _dialogFrame.Continue = false;
                // wakes the dialog's dispatcher loop when closed from another thread
                _dialogDispatcher?.BeginInvoke(DispatcherPriority.Send, (Action)(() => { }));
            }
        }

        protected virtual void OnActivated(EventArgs e) { }
    }
}

namespace System.Windows.Controls
{
    using System.Windows.Documents;

    public enum ScrollBarVisibility { Disabled, Auto, Hidden, Visible }

    /// <summary>A range of dates a date picker's calendar does not offer (the schedule's past days).</summary>
    public sealed class CalendarDateRange
    {
        public CalendarDateRange() : this(DateTime.MinValue, DateTime.MaxValue) { }
        public CalendarDateRange(DateTime day) : this(day, day) { }
        public CalendarDateRange(DateTime start, DateTime end) { Start = start; End = end; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }
    public enum Dock { Left, Top, Right, Bottom }

    public class Control : FrameworkElement
    {
    }

    public class ContentControl : Control
    {
        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register("Content", typeof(object), typeof(ContentControl), new FrameworkPropertyMetadata(null));

        public object Content
        {
            get => GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }
    }

    public class TextBlock : FrameworkElement
    {
        public TextBlock() { }
        public TextBlock(Inline inline) { Inlines.Add(inline); }
        public InlineCollection Inlines { get; } = new InlineCollection();
        /// <summary>The text of the inlines, line breaks as new lines.</summary>
        public string Text => Inlines.ToText();
    }
}

namespace System.Windows.Documents
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public abstract class TextElement : DependencyObject
    {
    }

    public abstract class Inline : TextElement
    {
        internal abstract string ToText();
    }

    public class TextElementCollection<TextElementType> : IEnumerable<TextElementType> where TextElementType : TextElement
    {
        private readonly List<TextElementType> _items = new List<TextElementType>();
        public void Add(TextElementType item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public int Count => _items.Count;
        public IEnumerator<TextElementType> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class InlineCollection : TextElementCollection<Inline>
    {
        public void Add(string text) => Add(new Run(text));
        internal string ToText() => string.Concat(this.Select(i => i.ToText()));
    }

    public class Run : Inline
    {
        public Run() { }
        public Run(string text) { Text = text; }
        public string Text { get; set; } = "";
        internal override string ToText() => Text;
    }

    public sealed class LineBreak : Inline
    {
        internal override string ToText() => Environment.NewLine;
    }

    public class Span : Inline
    {
        public Span() { }
        public Span(Inline childInline) { if (childInline != null) Inlines.Add(childInline); }
        public InlineCollection Inlines { get; } = new InlineCollection();
        internal override string ToText() => Inlines.ToText();
    }

    public class Bold : Span
    {
        public Bold() { }
        public Bold(Inline childInline) : base(childInline) { }
    }

    public class Italic : Span
    {
        public Italic() { }
        public Italic(Inline childInline) : base(childInline) { }
    }

    public class Underline : Span
    {
        public Underline() { }
        public Underline(Inline childInline) : base(childInline) { }
    }
}

namespace System.Windows.Shell
{
    public enum TaskbarItemProgressState { None, Indeterminate, Normal, Error, Paused }

    public sealed class TaskbarItemInfo
    {
        public TaskbarItemProgressState ProgressState { get; set; }
    }
}
