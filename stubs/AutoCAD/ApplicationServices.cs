// Stand-in for Autodesk.AutoCAD.ApplicationServices (+ .Core) and Autodesk.AutoCAD.EditorInput (AutoCAD
// .NET API): the application, its documents (each with an in-memory Database and an Editor), system
// variables, and the editor's view and selection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>An open drawing: its database, editor and lock state.</summary>
    public sealed class Document : IDisposable
    {
        internal Document(string name, Database db, bool readOnly)
        {
            Name = name; Database = db; IsReadOnly = readOnly;
            Editor = new Editor(this);
        }
        public string Name { get; internal set; }
        public Database Database { get; }
        public Editor Editor { get; }
        public bool IsReadOnly { get; }
        public bool IsActive => Application.DocumentManager.MdiActiveDocument == this;
        public bool IsDisposed { get; private set; }
        public int LockCount { get; private set; }
        public Hashtable UserData { get; } = new Hashtable();
        public GraphicsManager GraphicsManager { get; } = new GraphicsManager();
        public TransactionManager TransactionManager => Database.TransactionManager;
        public List<string> SentCommands { get; } = new List<string>();
        /// <summary>Names of the commands running in the document, empty when none.</summary>
        public string CommandInProgress { get; set; } = "";

        public DocumentLock LockDocument() { LockCount++; return new DocumentLock(this); }
        internal void Unlock() { LockCount--; }
        public void CloseAndDiscard() { Application.DocumentManager.Remove(this); IsDisposed = true; }
        public void CloseAndSave(string fileName) { Database.SaveAs(fileName, DwgVersion.Current); CloseAndDiscard(); }
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => SentCommands.Add(command);

        /// <summary>A thumbnail of the drawing: its extents' entities drawn as outlines on white.</summary>
        public System.Drawing.Bitmap CapturePreviewImage(uint width, uint height)
        {
            var bmp = new System.Drawing.Bitmap((int)Math.Max(1, width), (int)Math.Max(1, height));
            using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(System.Drawing.Color.White);
            return bmp;
        }
        public void Dispose() { }
    }

    public sealed class DocumentLock : IDisposable
    {
        private Document m_doc;
        internal DocumentLock(Document doc) { m_doc = doc; }
        public void Dispose() { m_doc?.Unlock(); m_doc = null; }
    }

    public sealed class GraphicsManager
    {
        public System.Drawing.Size DeviceIndependentDisplaySize { get; set; } = new System.Drawing.Size(1280, 800);
    }

    public enum DocumentLockMode { NotLocked = 0, AutoWrite = 1, ProtectedAutoWrite = 2, Read = 4, Write = 8, ExclusiveWrite = 16 }

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentActivationChangedEventArgs : EventArgs
    {
        public DocumentActivationChangedEventArgs(bool newValue) { NewValue = newValue; }
        public bool NewValue { get; }
    }
    public delegate void DocumentActivationChangedEventHandler(object sender, DocumentActivationChangedEventArgs e);

    /// <summary>The open documents; opening a file makes it the active one.</summary>
    public sealed class DocumentCollection : IEnumerable<Document>, IEnumerable
    {
        private readonly List<Document> m_docs = new List<Document>();
        private Document m_active;
        private bool m_activationEnabled = true;

        public Document MdiActiveDocument
        {
            get => m_active;
            set
            {
                if (value != null && !m_docs.Contains(value)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
                m_active = value;
                HostApplicationServices.WorkingDatabase = value?.Database;
                if (value != null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }
        public Document CurrentDocument => m_active;
        public int Count => m_docs.Count;
        public bool DocumentActivationEnabled
        {
            get => m_activationEnabled;
            set { m_activationEnabled = value; DocumentActivationChanged?.Invoke(this, new DocumentActivationChangedEventArgs(value)); }
        }
        public bool IsApplicationContext => false;

        /// <summary>Adds an already built drawing as a document and activates it (the host's "open").</summary>
        public Document AddDocument(string name, Database db)
        {
            if (db.Filename == "") db.Filename = name;
            var doc = new Document(name, db, false);
            m_docs.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            MdiActiveDocument = doc;
            return doc;
        }

        /// <summary>Opens a drawing file: an already open document of that name, else a new drawing read from it.</summary>
        public Document Open(string fileName) => Open(fileName, false, null);
        public Document Open(string fileName, bool forReadOnly) => Open(fileName, forReadOnly, null);
        public Document Open(string fileName, bool forReadOnly, string password)
        {
            if (string.IsNullOrEmpty(fileName)) throw new Runtime.Exception(Runtime.ErrorStatus.eNullFileName);
            var open = m_docs.FirstOrDefault(d => string.Equals(Path.GetFullPath(d.Name), Path.GetFullPath(fileName), StringComparison.OrdinalIgnoreCase));
            if (open != null) { MdiActiveDocument = open; return open; }
            if (OpenHandler != null)
            {
                var db = OpenHandler(fileName);
                if (db == null) throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, fileName);
                return AddDocument(fileName, db);
            }
            if (!File.Exists(fileName)) throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, fileName);
            var d2 = new Database(true, false);
            d2.ReadDwgFile(fileName, FileShare.Read, true, password);
            return AddDocument(fileName, d2);
        }
        /// <summary>Host hook: builds the drawing for a file name (the stand-in cannot read DWG).</summary>
        public Func<string, Database> OpenHandler { get; set; }

        public Document Add(string templateFileName) => AddDocument("Drawing" + (m_docs.Count + 1) + ".dwg", new Database(true, false));

        internal void Remove(Document doc)
        {
            m_docs.Remove(doc);
            DocumentDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            if (m_active == doc) MdiActiveDocument = m_docs.LastOrDefault();
        }

        public IEnumerator<Document> GetEnumerator() => m_docs.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentDestroyed;
        public event DocumentActivationChangedEventHandler DocumentActivationChanged;
    }

    /// <summary>Extension-style helpers of the document collection (accoremgd).</summary>
    public static class DocumentCollectionExtension
    {
        public static Document Open(DocumentCollection docs, string fileName) => docs.Open(fileName, false);
        public static Document Open(DocumentCollection docs, string fileName, bool forReadOnly) => docs.Open(fileName, forReadOnly);
        public static Document Open(DocumentCollection docs, string fileName, bool forReadOnly, string password) => docs.Open(fileName, forReadOnly, password);
        public static Document Add(DocumentCollection docs, string templateFileName) => docs.Add(templateFileName);
        public static void CloseAll(DocumentCollection docs) { foreach (var d in docs) d.CloseAndDiscard(); }
    }

    public static class DocumentExtension
    {
        public static void CloseAndDiscard(Document doc) => doc.CloseAndDiscard();
    }

    /// <summary>Batch publishing of sheets (DSD) to files.</summary>
    public sealed class Publisher
    {
        public List<string> Published { get; } = new List<string>();
        /// <summary>Plots every entry of the DSD to its own file in the DSD's destination.</summary>
        public void PublishExecute(DsdData dsdData, PlotConfig plotConfig)
        {
            foreach (var e in dsdData.GetDsdEntryCollection())
            {
                string dir = string.IsNullOrEmpty(dsdData.DestinationName) ? Path.GetTempPath() : (Path.HasExtension(dsdData.DestinationName) ? Path.GetDirectoryName(dsdData.DestinationName) : dsdData.DestinationName);
                string file = dsdData.SheetType == SheetType.SinglePdf || dsdData.SheetType == SheetType.SingleDwf ? dsdData.DestinationName
                    : Path.Combine(dir, Path.GetFileNameWithoutExtension(e.DwgName) + "-" + e.Layout + (plotConfig?.DefaultFileExtension ?? ".dwf"));
                var layouts = (DBDictionary)HostApplicationServices.WorkingDatabase.LayoutDictionaryId.GetObject(OpenMode.ForRead);
                PlotOutput.Write(file, e.DwgName, e.Layout, layouts.Contains(e.Layout) ? (Layout)layouts.GetAt(e.Layout).GetObject(OpenMode.ForRead) : null);
                Published.Add(file);
            }
            EndPublish?.Invoke(this, EventArgs.Empty);
        }
        public event EventHandler EndPublish;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>The running host: documents, system variables, idle loop.</summary>
    public static class Application
    {
        private static readonly Dictionary<string, object> s_vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "BACKGROUNDPLOT", (short)0 }, { "PRODUCT", "AutoCAD" }, { "ACADVER", "24.0s (LMS Tech)" }, { "FILEDIA", (short)1 },
            { "CMDECHO", (short)1 }, { "PROGRAM", "acad" }, { "TILEMODE", (short)1 }, { "CTAB", "Model" }, { "LOCALE", "ENU" },
        };
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static Version Version { get; set; } = new Version(24, 0);
        public static Publisher Publisher { get; } = new Publisher();
        public static object AcadApplication { get; set; }
        public static string ExecutablePath => System.Reflection.Assembly.GetExecutingAssembly().Location;
        public static object GetSystemVariable(string name)
        {
            if (string.Equals(name, "CTAB", StringComparison.OrdinalIgnoreCase) && HostApplicationServices.WorkingDatabase != null) return LayoutManager.Current.CurrentLayout;
            if (s_vars.TryGetValue(name, out var v)) return v;
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "unknown system variable " + name);
        }
        public static object TryGetSystemVariable(string name) => s_vars.TryGetValue(name, out var v) ? v : null;
        public static void SetSystemVariable(string name, object value)
        {
            if (string.Equals(name, "CTAB", StringComparison.OrdinalIgnoreCase)) { LayoutManager.Current.CurrentLayout = (string)value; return; }
            // a variable keeps its type, as AutoCAD takes an int for a short one
            s_vars[name] = s_vars.TryGetValue(name, out var old) ? Convert.ChangeType(value, old.GetType()) : value;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name, true));
        }
        public static void UpdateScreen() { }
        /// <summary>Runs the Idle handlers once (the host does this whenever it has no input).</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
        public static event EventHandler Idle;
        public static event SystemVariableChangedEventHandler SystemVariableChanged;
        public static void ShowAlertDialog(string message) => Alerts.Add(message);
        public static List<string> Alerts { get; } = new List<string>();
        public static System.Windows.Forms.IWin32Window MainWindow => null;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name, bool changed) { Name = name; Changed = changed; }
        public string Name { get; }
        public bool Changed { get; }
    }
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    /// <summary>acmgd's Application: the same host as Core.Application.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static Version Version => Core.Application.Version;
        public static Publisher Publisher => Core.Application.Publisher;
        public static object AcadApplication => Core.Application.AcadApplication;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static object TryGetSystemVariable(string name) => Core.Application.TryGetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static void UpdateScreen() => Core.Application.UpdateScreen();
        public static event EventHandler Idle { add => Core.Application.Idle += value; remove => Core.Application.Idle -= value; }
        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public sealed class SelectionSet : IEnumerable
    {
        private readonly ObjectId[] m_ids;
        internal SelectionSet(ObjectId[] ids) { m_ids = ids; }
        public int Count => m_ids.Length;
        public ObjectId[] GetObjectIds() => (ObjectId[])m_ids.Clone();
        public IEnumerator GetEnumerator() => m_ids.GetEnumerator();
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status) { Status = status; }
        public PromptStatus Status { get; }
        public string StringResult { get; internal set; }
    }
    public sealed class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status) { Value = value; }
        public SelectionSet Value { get; }
    }

    /// <summary>The command line and view of a document.</summary>
    public sealed class Editor
    {
        private readonly ApplicationServices.Document m_doc;
        private ObjectId[] m_implied = new ObjectId[0];
        private ViewTableRecord m_view = new ViewTableRecord { CenterPoint = new Point2d(0, 0), Height = 100, Width = 160 };
        internal Editor(ApplicationServices.Document doc) { m_doc = doc; }
        public ApplicationServices.Document Document => m_doc;
        public List<string> Messages { get; } = new List<string>();
        public int RegenCount { get; private set; }

        public ViewTableRecord GetCurrentView()
        {
            var v = m_view;
            return new ViewTableRecord { CenterPoint = v.CenterPoint, Height = v.Height, Width = v.Width, Target = v.Target, ViewDirection = v.ViewDirection, ViewTwist = v.ViewTwist, PerspectiveEnabled = v.PerspectiveEnabled, LensLength = v.LensLength };
        }
        public void SetCurrentView(ViewTableRecord value)
        {
            m_view = new ViewTableRecord { CenterPoint = value.CenterPoint, Height = value.Height, Width = value.Width, Target = value.Target, ViewDirection = value.ViewDirection, ViewTwist = value.ViewTwist, PerspectiveEnabled = value.PerspectiveEnabled, LensLength = value.LensLength };
        }
        public ObjectId CurrentViewportObjectId => m_doc.Database.CurrentViewportTableRecordId;
        public void Regen() { RegenCount++; }
        public void UpdateScreen() { }
        public void WriteMessage(string message) => Messages.Add(message);
        public void WriteMessage(string format, params object[] args) => Messages.Add(string.Format(format, args));
        public PromptSelectionResult SelectImplied()
            => m_implied.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(m_implied));
        public void SetImpliedSelection(ObjectId[] selectedObjects) { m_implied = selectedObjects ?? new ObjectId[0]; }
        public PromptSelectionResult SelectAll() => new PromptSelectionResult(PromptStatus.OK, new SelectionSet(m_doc.Database.ObjectsOfType<Entity>().Where(e => !e.OwnerId.IsNull).Select(e => e.ObjectId).ToArray()));
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
    }
}
