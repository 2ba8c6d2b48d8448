// Stand-in for WPF's PresentationFramework binding contracts (System.Windows.Data.IValueConverter,
// IMultiValueConverter, Binding.DoNothing, CollectionViewGroup) so the converters load and run under Mono in the tests,
// System.Windows.Application (below) and the Microsoft.Win32 file dialogs at the end.
using System;
using System.Globalization;
using System.Linq;

namespace System.Windows.Data
{
    using System.Collections;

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

    /// <summary>A view over items (the base of an items control's ItemCollection).</summary>
    public abstract class CollectionView : IEnumerable
    {
        public abstract int Count { get; }
        public abstract bool Contains(object item);
        public abstract int IndexOf(object item);
        public abstract object GetItemAt(int index);
        protected abstract IEnumerator GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public delegate void FilterEventHandler(object sender, FilterEventArgs e);

    public class FilterEventArgs : EventArgs
    {
        internal FilterEventArgs(object item) { Item = item; }
        public object Item { get; }
        public bool Accepted { get; set; } = true;
    }

    /// <summary>A view over a source collection (the scheduler task lists): the items its Filter handlers accept.</summary>
    public class CollectionViewSource : DependencyObject
    {
        public object Source { get; set; }
        public event FilterEventHandler Filter;
    }

    public class Binding
    {
        /// <summary>Returned by a converter to leave the target (or source) unchanged.</summary>
        public static readonly object DoNothing = new object();
    }
}

// The application class the windowless WPF importers (031's App) derive from, so their App type loads under
// Mono in the tests (031's import reads App.parent_transform): the start/exit hooks and shutdown; MainWindow,
// Windows and Resources for the windows below; Run, so a WPF program the hub starts (042's BribeRo.exe, the share
// GUI; 040's AlvaTec.exe, the scene processor) starts next to the stand-ins.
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
        public Application()
        {
            if (Current == null) Current = this;
            // as WPF's DispatcherObject: the thread's dispatcher is made with the object (Mono's only looks it up)
            _ = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        }
        public static Application Current { get; private set; }
        public ShutdownMode ShutdownMode { get; set; }
        public Window MainWindow { get; set; }
        /// <summary>The application's windows that are open (created and not closed).</summary>
        public WindowCollection Windows { get; } = new WindowCollection();
        /// <summary>Application-wide resources (App.xaml's merged dictionaries): the last place FindResource looks.</summary>
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public object FindResource(object resourceKey) => TryFindResource(resourceKey) ?? throw new ResourceReferenceKeyNotFoundException($"'{resourceKey}' resource not found.", resourceKey);
        public object TryFindResource(object resourceKey) => Resources[resourceKey];
        /// <summary>
        /// Without WPF no layout (BAML) is read: a component's named elements (its own fields of element types other than
        /// windows, still unset) are made with their defaults, so its code finds them and they hold what it sets; a name of
        /// the component's own type is its root, the component itself.
        /// </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            foreach (var f in component.GetType().GetFields(Reflection.BindingFlags.Instance | Reflection.BindingFlags.NonPublic | Reflection.BindingFlags.Public | Reflection.BindingFlags.DeclaredOnly))
                if (f.FieldType == component.GetType())
                    f.SetValue(component, component);
                else if (typeof(FrameworkElement).IsAssignableFrom(f.FieldType) && !typeof(Window).IsAssignableFrom(f.FieldType) && !f.FieldType.IsAbstract
                    && f.GetValue(component) == null && f.FieldType.GetConstructor(Type.EmptyTypes) != null)
                    f.SetValue(component, Activator.CreateInstance(f.FieldType));
        }
        protected virtual void OnStartup(StartupEventArgs e) { }
        protected virtual void OnExit(ExitEventArgs e) { }
        public void Shutdown(int exitCode)
        {
            OnExit(new ExitEventArgs { ApplicationExitCode = exitCode });
            this.exitCode = exitCode;
            if (running != null) running.Continue = false;
        }
        public void Shutdown() => Shutdown(0);

        System.Windows.Threading.DispatcherFrame running;
        int exitCode;

        /// <summary>
        /// The program's start (a WPF program's generated Main): on this thread's dispatcher, with its posts going
        /// there (WPF's dispatcher context, which Mono's WindowsBase lacks), OnStartup gets the command line's arguments,
        /// then the dispatcher runs until Shutdown, whose exit code it returns.
        /// </summary>
        public int Run()
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(new DispatcherContext(Dispatcher));
            var args = Environment.GetCommandLineArgs();
            var startup = new StartupEventArgs { Args = args.Length > 1 ? args.Skip(1).ToArray() : new string[0] };
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, (Action)(() => OnStartup(startup)));
            running = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.PushFrame(running);
            return exitCode;
        }

        sealed class DispatcherContext : System.Threading.SynchronizationContext
        {
            readonly System.Windows.Threading.Dispatcher dispatcher;
            public DispatcherContext(System.Windows.Threading.Dispatcher dispatcher) { this.dispatcher = dispatcher; }
            public override void Post(System.Threading.SendOrPostCallback d, object state) => dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => d(state)));
            public override void Send(System.Threading.SendOrPostCallback d, object state)
            {
                if (dispatcher.CheckAccess()) { d(state); return; }
                using var done = new System.Threading.ManualResetEventSlim();
                dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, (Action)(() => { try { d(state); } finally { done.Set(); } }));
                done.Wait();
            }
            public override System.Threading.SynchronizationContext CreateCopy() => this;
        }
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
        /// <summary>The layout and binding options are kept; without a screen they change nothing.</summary>
        public FrameworkPropertyMetadata(object defaultValue, FrameworkPropertyMetadataOptions flags) : base(defaultValue) { Options = flags; }
        public FrameworkPropertyMetadataOptions Options { get; }
    }

    [Flags]
    public enum FrameworkPropertyMetadataOptions
    {
        None = 0, AffectsMeasure = 1, AffectsArrange = 2, AffectsParentMeasure = 4, AffectsParentArrange = 8, AffectsRender = 16,
        Inherits = 32, OverridesInheritanceBehavior = 64, NotDataBindable = 128, BindsTwoWayByDefault = 256, Journal = 1024,
        SubPropertiesDoNotAffectRender = 2048,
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
        public Thickness Margin { get; set; }
        public double MinWidth { get; set; }
        public double MinHeight { get; set; }
        public double MaxWidth { get; set; } = double.PositiveInfinity;
        public double MaxHeight { get; set; } = double.PositiveInfinity;
        public Style Style { get; set; }
        public string Name { get; set; } = "";
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public bool IsLoaded { get; protected set; }
        /// <summary>Never raised: nothing is put on a screen.</summary>
        public event RoutedEventHandler Loaded, Unloaded;
        public event SizeChangedEventHandler SizeChanged;
        public event EventHandler Initialized;

        /// <summary>The element's own resources first, then the application's; throws when neither has the key.</summary>
        public object FindResource(object resourceKey)
            => TryFindResource(resourceKey) ?? throw new ResourceReferenceKeyNotFoundException($"'{resourceKey}' resource not found.", resourceKey);

        public object TryFindResource(object resourceKey) => Resources[resourceKey] ?? Application.Current?.TryFindResource(resourceKey);

        /// <summary>No template is applied without a screen, so no named part is found.</summary>
        protected DependencyObject GetTemplateChild(string childName) => null;

        public virtual void OnApplyTemplate() { }
    }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public class SizeChangedEventArgs : RoutedEventArgs
    {
        public Size PreviousSize { get; }
        public Size NewSize { get; }
        public bool WidthChanged => PreviousSize.Width != NewSize.Width;
        public bool HeightChanged => PreviousSize.Height != NewSize.Height;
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
        public event System.ComponentModel.CancelEventHandler Closing;
        /// <summary>Never raised: without a screen no window is activated, rendered or resized.</summary>
        public event EventHandler Activated, Deactivated, ContentRendered, StateChanged, SourceInitialized;

        protected override bool IsShown => _shown;

        /// <summary>Shows the window without waiting: it is open (loaded) until closed.</summary>
        public void Show()
        {
            if (_closed)
                throw new InvalidOperationException("Cannot set Visibility or call Show, ShowDialog, or WindowInteropHelper.EnsureHandle after a Window has closed.");
            _shown = true;
            IsLoaded = true;
        }

        public void Hide() => _shown = false;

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

        /// <summary>Asks the Closing handlers first (OnClosing): a cancel keeps the window open.</summary>
        public void Close()
        {
            if (_closed) return;
            var closing = new System.ComponentModel.CancelEventArgs();
            OnClosing(closing);
            if (closing.Cancel) return;
            _closed = true;
            _shown = false;
            IsLoaded = false;
            Application.Current?.Windows.Remove(this);
            if (Application.Current?.MainWindow == this) Application.Current.MainWindow = null;
            OnClosed(EventArgs.Empty);
            if (_dialogFrame != null)
            {
                _dialogFrame.Continue = false;
                // wakes the dialog's dispatcher loop when closed from another thread
                _dialogDispatcher?.BeginInvoke(DispatcherPriority.Send, (Action)(() => { }));
            }
        }

        protected virtual void OnActivated(EventArgs e) => Activated?.Invoke(this, e);
        protected virtual void OnClosing(System.ComponentModel.CancelEventArgs e) => Closing?.Invoke(this, e);
        protected virtual void OnClosed(EventArgs e) => Closed?.Invoke(this, e);
        protected virtual void OnSourceInitialized(EventArgs e) => SourceInitialized?.Invoke(this, e);
    }
}

namespace System.Windows.Controls
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Windows.Documents;

    public enum Orientation { Horizontal, Vertical }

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
        /// <summary>The text of the inlines, line breaks as new lines; setting it leaves one run of the text.</summary>
        public string Text
        {
            get => Inlines.ToText();
            set { Inlines.Clear(); Inlines.Add(value ?? ""); }
        }
    }

    // The markers window's and its tabs' named elements: they hold what the code sets; nothing is drawn or clicked.
    public class UserControl : ContentControl { }
    public class Label : ContentControl { }
    public class HeaderedContentControl : ContentControl { public object Header { get; set; } }
    public class TabItem : HeaderedContentControl { public bool IsSelected { get; set; } }

    public abstract class Panel : FrameworkElement
    {
        public UIElementCollection Children { get; } = new UIElementCollection();
    }

    public class UIElementCollection : IEnumerable
    {
        private readonly List<UIElement> _items = new List<UIElement>();
        public int Add(UIElement element) { _items.Add(element); return _items.Count - 1; }
        public void Clear() => _items.Clear();
        public void Remove(UIElement element) => _items.RemoveAll(e => ReferenceEquals(e, element));
        public int Count => _items.Count;
        public UIElement this[int index] => _items[index];
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>An items control's own items (by reference: Mono's DependencyObject.Equals is not implemented).</summary>
    public sealed class ItemCollection : System.Windows.Data.CollectionView
    {
        private readonly List<object> _items = new List<object>();
        public int Add(object newItem) { _items.Add(newItem); return _items.Count - 1; }
        public void Insert(int insertIndex, object insertItem) => _items.Insert(insertIndex, insertItem);
        public void Clear() => _items.Clear();
        public override int IndexOf(object item) => _items.FindIndex(i => ReferenceEquals(i, item) || (!(i is DependencyObject) && Equals(i, item)));
        public override bool Contains(object containItem) => IndexOf(containItem) >= 0;
        public void Remove(object removeItem) { var i = IndexOf(removeItem); if (i >= 0) _items.RemoveAt(i); }
        public void RemoveAt(int removeIndex) => _items.RemoveAt(removeIndex);
        public override int Count => _items.Count;
        public override object GetItemAt(int index) => _items[index];
        public object this[int index] { get => _items[index]; set => _items[index] = value; }
        protected override IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), new FrameworkPropertyMetadata(0));
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), new FrameworkPropertyMetadata(0));
        public static void SetRow(UIElement element, int value) => element.SetValue(RowProperty, value);
        public static void SetColumn(UIElement element, int value) => element.SetValue(ColumnProperty, value);
        public ColumnDefinitionCollection ColumnDefinitions { get; } = new ColumnDefinitionCollection();
    }
    public class ColumnDefinition : DependencyObject { }
    public sealed class ColumnDefinitionCollection : IEnumerable
    {
        private readonly List<ColumnDefinition> _items = new List<ColumnDefinition>();
        public void Add(ColumnDefinition value) => _items.Add(value);
        public int Count => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
    public class StackPanel : Panel { public Orientation Orientation { get; set; } }

    public class Decorator : FrameworkElement { public virtual UIElement Child { get; set; } }
    public class Border : Decorator { }

    public class Image : FrameworkElement { public System.Windows.Media.ImageSource Source { get; set; } }

    public class TextBox : Control { public string Text { get; set; } = ""; }
    public sealed class PasswordBox : Control { public string Password { get; set; } = ""; }

    public class ItemsControl : Control
    {
        public ItemCollection Items { get; } = new ItemCollection();
        public Collections.IEnumerable ItemsSource { get; set; }
    }
    public class ComboBox : Primitives.Selector { public string Text { get; set; } = ""; }
    public class ListBox : Primitives.Selector { }
    public class ListView : ListBox { }
    public class TabControl : Primitives.Selector { }
    public class TreeView : ItemsControl { }
    public class DataGrid : Primitives.Selector { }

    public class ProgressBar : Primitives.RangeBase { public bool IsIndeterminate { get; set; } }
    public class Slider : Primitives.RangeBase { }
    public class Button : Primitives.ButtonBase { }
    public class CheckBox : Primitives.ToggleButton { }
    public class RadioButton : Primitives.ToggleButton { public string GroupName { get; set; } }
}

namespace System.Windows.Controls.Primitives
{
    public abstract class Selector : ItemsControl
    {
        public int SelectedIndex { get; set; } = -1;
        public object SelectedItem { get; set; }
    }

    public abstract class RangeBase : Control
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 1;
        public double Value { get; set; }
    }

    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;
    }

    public class ToggleButton : ButtonBase
    {
        public bool? IsChecked { get; set; } = false;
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
