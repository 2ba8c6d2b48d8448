// Stand-in for the Revit API (RevitAPIUI.dll): the UI application, documents and views, the ribbon, dialogs,
// external commands/applications/events and the UI events.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }
    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }
    /// <summary>
    /// Revit runs a raised event's handler on its own thread when it is idle; the stand-in runs pending handlers when
    /// the host calls <see cref="UIApplication.RaiseIdling"/>.
    /// </summary>
    public partial class ExternalEvent : IDisposable
    {
        static readonly List<ExternalEvent> _pending = new List<ExternalEvent>();
        readonly IExternalEventHandler _handler;
        ExternalEvent(IExternalEventHandler handler) { _handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        public bool IsPending { get { lock (_pending) return _pending.Contains(this); } }
        public ExternalEventRequest Raise()
        {
            lock (_pending) { if (_pending.Contains(this)) return ExternalEventRequest.Pending; _pending.Add(this); }
            return ExternalEventRequest.Accepted;
        }
        internal static void RunPending(UIApplication app)
        {
            List<ExternalEvent> run;
            lock (_pending) { run = _pending.ToList(); _pending.Clear(); }
            foreach (var e in run) e._handler.Execute(app);
        }
        public void Dispose() { lock (_pending) _pending.Remove(this); }
    }

    public partial class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
        public View View => Application.ActiveUIDocument?.ActiveView;
    }

    public partial class UIControlledApplication
    {
        public UIControlledApplication(Autodesk.Revit.ApplicationServices.ControlledApplication application)
        {
            ControlledApplication = application;
            // the session's UI (ribbon, events) is the first one made over the application
            if (application.UiSession == null) application.UiSession = this;
        }
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }
        public IntPtr MainWindowHandle { get; set; }
        public bool IsViewerModeActive { get; set; }
        internal readonly List<string> Tabs = new List<string>();
        internal readonly List<RibbonPanel> Panels = new List<RibbonPanel>();
        public void CreateRibbonTab(string name)
        {
            if (Tabs.Contains(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("Tab " + name + " already exists.");
            Tabs.Add(name);
        }
        public RibbonPanel CreateRibbonPanel(string name) => CreateRibbonPanel("Add-Ins", name);
        public RibbonPanel CreateRibbonPanel(string tab, string name) { var p = new RibbonPanel(tab, name); Panels.Add(p); return p; }
        public List<RibbonPanel> GetRibbonPanels(string tab) => Panels.Where(p => p.Tab == tab).ToList();
        /// <summary>Every panel add-ins created (the host reads the buttons from here).</summary>
        public IList<RibbonPanel> RibbonPanels => Panels;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;
        public event EventHandler<ThemeChangedEventArgs> ThemeChanged;
        internal void RaiseViewActivated(UIApplication app, View previous, View current) =>
            ViewActivated?.Invoke(app, new ViewActivatedEventArgs(current?.Document, previous, current));
        internal void RaiseIdling(UIApplication app) => Idling?.Invoke(app, new IdlingEventArgs());
        internal void RaiseDialog(UIApplication app, DialogBoxShowingEventArgs e) => DialogBoxShowing?.Invoke(app, e);
    }

    /// <summary>The running Revit session as the plug-in sees it; the host builds it over an application.</summary>
    public partial class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application, UIControlledApplication controlled = null)
        {
            Application = application; Controlled = controlled ?? application.UiSession as UIControlledApplication ?? new UIControlledApplication(application);
        }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        internal UIControlledApplication Controlled { get; }
        /// <summary>The session's active document: every UIApplication over the same application sees the same one.</summary>
        public UIDocument ActiveUIDocument { get => Application.ActiveUiDocument as UIDocument; private set => Application.ActiveUiDocument = value; }
        public IntPtr MainWindowHandle { get; set; }
        public bool IsViewerModeActive => false;
        public UIDocument OpenAndActivateDocument(string path) => Activate(Application.Open(path));
        public UIDocument OpenAndActivateDocument(ModelPath path, OpenOptions options, bool detachAndPrompt) =>
            Activate(Application.Open(ModelPathUtils.ConvertModelPathToUserVisiblePath(path)));
        /// <summary>Makes an open document the active one (Revit does this when its window is brought up).</summary>
        public UIDocument Activate(Document document)
        {
            var previous = ActiveUIDocument?.ActiveView;
            ActiveUIDocument = new UIDocument(document, this);
            if (document.ActiveView == null)
                document.ActiveView = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().FirstOrDefault(v => !v.IsTemplate);
            Controlled.RaiseViewActivated(this, previous, document.ActiveView);
            return ActiveUIDocument;
        }
        /// <summary>Revit's idle loop: runs raised external events and the Idling handlers.</summary>
        public void RaiseIdling()
        {
            ExternalEvent.RunPending(this);
            Controlled.RaiseIdling(this);
        }
        /// <summary>Shows a dialog the way Revit does: handlers may answer it; returns the answer (0 when none).</summary>
        public int ShowDialog(string dialogId, string message)
        {
            var e = new TaskDialogShowingEventArgs(dialogId, message);
            Controlled.RaiseDialog(this, e);
            return e.Result;
        }
        internal readonly List<RevitCommandId> Posted = new List<RevitCommandId>();
        public event EventHandler<IdlingEventArgs> Idling { add => Controlled.Idling += value; remove => Controlled.Idling -= value; }
        public event EventHandler<ViewActivatedEventArgs> ViewActivated { add => Controlled.ViewActivated += value; remove => Controlled.ViewActivated -= value; }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add => Controlled.DialogBoxShowing += value; remove => Controlled.DialogBoxShowing -= value; }
    }
    public partial class Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left { get; } public int Top { get; } public int Right { get; } public int Bottom { get; }
    }
    public partial class RevitCommandId
    {
        RevitCommandId(string name) { Name = name; }
        public string Name { get; }
    }
    public enum PostableCommand { Default3DView, CloseHiddenWindows, ExitRevit, Save }

    public partial class UIDocument
    {
        readonly UIApplication _app;
        readonly List<UIView> _views = new List<UIView>();
        public UIDocument(Document document, UIApplication application = null)
        {
            Document = document; _app = application; Selection = new Selection.Selection(document);
        }
        public Document Document { get; }
        public Application Application => _app == null ? null : new Application(_app);
        public Selection.Selection Selection { get; }
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                var previous = Document.ActiveView;
                Document.ActiveView = value;
                _app?.Controlled.RaiseViewActivated(_app, previous, value);
            }
        }
        public View ActiveGraphicalView => ActiveView;
        public IList<UIView> GetOpenUIViews()
        {
            if (ActiveView != null && _views.All(v => v.ViewId != ActiveView.Id)) _views.Add(new UIView(this, ActiveView.Id));
            return _views.Where(v => !v.Closed).ToList();
        }
        public void RefreshActiveView() { }
        public void ShowElements(ElementId id) => ShowElements(new List<ElementId> { id });
        public void ShowElements(ICollection<ElementId> ids) { Shown = ids.ToList(); }
        public void ShowElements(Element e) => ShowElements(e.Id);
        /// <summary>The elements last shown (zoomed to) in the active view.</summary>
        public IList<ElementId> Shown { get; private set; } = new List<ElementId>();
        public void RequestViewChange(View view) => ActiveView = view;
    }
    public partial class Application
    {
        readonly UIApplication _app;
        internal Application(UIApplication app) { _app = app; }
        public UIApplication UIApplication => _app;
    }

    public partial class UIView
    {
        readonly UIDocument _doc;
        IList<XYZ> _corners = new List<XYZ> { new XYZ(-50, -50, 0), new XYZ(50, 50, 0) };
        internal UIView(UIDocument doc, ElementId viewId) { _doc = doc; ViewId = viewId; }
        public ElementId ViewId { get; }
        internal bool Closed { get; private set; }
        public Rectangle GetWindowRectangle() => new Rectangle(0, 0, 1600, 900);
        public IList<XYZ> GetZoomCorners() => _corners;
        public void ZoomAndCenterRectangle(XYZ a, XYZ b) => _corners = new List<XYZ> { a, b };
        public void ZoomToFit() { }
        public void Zoom(double factor) { }
        public void Close() => Closed = true;
    }

    public partial class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string Name { get; }
        public string Text { get; set; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }
    public partial class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }
    public partial class PushButton : RibbonItem
    {
        public string ClassName { get; internal set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }
    public partial class RibbonPanel
    {
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
        internal string Tab { get; }
        public string Name { get; }
        public string Title { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        readonly List<RibbonItem> _items = new List<RibbonItem>();
        public RibbonItem AddItem(PushButtonData data)
        {
            var b = new PushButton { Name = data.Name, ItemText = data.Text, ToolTip = data.ToolTip, ClassName = data.ClassName, Image = data.Image, LargeImage = data.LargeImage };
            _items.Add(b);
            return b;
        }
        public IList<RibbonItem> GetItems() => _items;
    }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }
    [Flags] public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
    public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield }
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }
    /// <summary>Revit's message box. The stand-in has no screen: it records what was shown and answers the default.</summary>
    public partial class TaskDialog
    {
        public static readonly List<string> Shown = new List<string>();
        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;
        public string Id { get; set; }
        public void AddCommandLink(TaskDialogCommandLinkId id, string text) { }
        public void AddCommandLink(TaskDialogCommandLinkId id, string text, string more) { }
        public TaskDialogResult Show()
        {
            lock (Shown) Shown.Add(Title + ": " + (MainInstruction ?? MainContent));
            return DefaultButton != TaskDialogResult.None ? DefaultButton
                : CommonButtons.HasFlag(TaskDialogCommonButtons.Ok) ? TaskDialogResult.Ok : TaskDialogResult.Close;
        }
        public static TaskDialogResult Show(string title, string instruction) => new TaskDialog(title) { MainInstruction = instruction }.Show();
        public static TaskDialogResult Show(string title, string instruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = instruction, CommonButtons = buttons }.Show();
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        readonly Document _doc;
        ICollection<ElementId> _ids = new List<ElementId>();
        internal Selection(Document doc) { _doc = doc; }
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) => _ids = ids.ToList();
    }
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class RevitAPIEventArgs : EventArgs { }
    public partial class IdlingEventArgs : RevitAPIEventArgs { public void SetRaiseWithoutDelay() { } }
    public partial class ViewActivatedEventArgs : RevitAPIEventArgs
    {
        public ViewActivatedEventArgs(Document document, View previous, View current) { Document = document; PreviousActiveView = previous; CurrentActiveView = current; }
        public Document Document { get; }
        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
        public Autodesk.Revit.DB.Events.RevitAPIEventStatus Status => Autodesk.Revit.DB.Events.RevitAPIEventStatus.Succeeded;
    }
    public partial class DialogBoxShowingEventArgs : RevitAPIEventArgs
    {
        public DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }
        public string DialogId { get; }
        internal int Result { get; private set; }
        public bool OverrideResult(int result) { Result = result; return true; }
        public bool Cancellable => true;
    }
    public partial class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }
        public string Message { get; }
    }
    public partial class MessageBoxShowingEventArgs : DialogBoxShowingEventArgs
    {
        public MessageBoxShowingEventArgs(string message) : base("") { Message = message; }
        public string Message { get; }
    }
    public partial class ThemeChangedEventArgs : RevitAPIEventArgs { public ThemeType ThemeChangedType { get; set; } }
    public enum ThemeType { UITheme, CanvasTheme }
    public partial class ApplicationClosingEventArgs : RevitAPIEventArgs { }
}
