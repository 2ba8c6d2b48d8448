// Stand-in for the Revit API (RevitAPI.dll): the application, its events, attributes, exceptions and extensible storage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class DocumentSet : IEnumerable
    {
        readonly List<Document> _items = new List<Document>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Insert(Document d) { if (!_items.Contains(d)) _items.Add(d); }
        public void Erase(Document d) => _items.Remove(d);
        public bool Contains(Document d) => _items.Contains(d);
        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }
    public enum LanguageType { Unknown = -1, English_USA = 0, German, Spanish, French, Italian, Dutch, Chinese_Simplified, Chinese_Traditional, Japanese, Korean, Russian, Czech, Polish, Hungarian, Brazilian_Portuguese, English_GB }
    public enum ProductType { Unknown, Revit, MEP, Architecture, Structure, LT }

    /// <summary>
    /// The Revit session. Model files "on disk" are documents registered with <see cref="AddModelFile"/>:
    /// opening one of those paths gives that document.
    /// </summary>
    public partial class ControlledApplication
    {
        public string VersionName { get; set; } = "Autodesk Revit 2024";
        public string VersionNumber { get; set; } = "2024";
        public string VersionBuild { get; set; } = "24.0.0.0";
        public string SubVersionNumber { get; set; } = "2024.0";
        public LanguageType Language { get; set; } = LanguageType.English_USA;
        public ProductType Product { get; set; } = ProductType.Revit;
        public string RecordingJournalFilename { get; set; } = "";
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;
        public event EventHandler<DocumentWorksharingEnabledEventArgs> DocumentWorksharingEnabled;

        /// <summary>The session's UI half (a UIControlledApplication) and active UIDocument, shared by the UIApplications made over it.</summary>
        internal object UiSession, ActiveUiDocument;
        internal void RaiseOpened(Document d) => DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(d));
        internal void RaiseClosing(Document d) => DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(d));
        internal void RaiseClosed(int id) => DocumentClosed?.Invoke(this, new DocumentClosedEventArgs(id));
    }

    public partial class Application : ControlledApplication
    {
        static readonly Dictionary<string, Func<Application, Document>> _files = new Dictionary<string, Func<Application, Document>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Registers a model file of the stand-in's "disk": opening <paramref name="path"/> builds the document.</summary>
        public static void AddModelFile(string path, Func<Application, Document> build) => _files[Path.GetFullPath(path)] = build;
        /// <summary>How a real file on disk that was not registered opens (the host sets it); null: such files don't open.</summary>
        public static Func<Application, Document> DefaultModel;

        public DocumentSet Documents => OpenDocuments;
        internal DocumentSet OpenDocuments { get; } = new DocumentSet();
        public string Username { get; set; } = Environment.UserName;
        public bool IsLoggedIn { get; set; }
        public string ExecutablePath { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        public Autodesk.Revit.Creation.Application Create => new Autodesk.Revit.Creation.Application(this);
        readonly List<Autodesk.Revit.DB.Visual.Asset> _assets = new List<Autodesk.Revit.DB.Visual.Asset>();
        public IList<Autodesk.Revit.DB.Visual.Asset> GetAssets(Autodesk.Revit.DB.Visual.AssetType type) => _assets.Where(a => a.AssetType == type).ToList();
        public void AddAsset(Autodesk.Revit.DB.Visual.Asset asset) => _assets.Add(asset);

        public Document OpenDocumentFile(string path) => Open(path);
        public Document OpenDocumentFile(ModelPath path, OpenOptions options) => Open(ModelPathUtils.ConvertModelPathToUserVisiblePath(path));
        public Document NewProjectDocument(string template) { var d = new Document(this, ""); RaiseOpened(d); return d; }
        public Document NewProjectDocument(UnitSystem units) => NewProjectDocument("");
        internal Document Open(string path)
        {
            var full = Path.GetFullPath(path);
            var open = OpenDocuments.Cast<Document>().FirstOrDefault(d => string.Equals(Path.GetFullPath(d.PathName == "" ? "." : d.PathName), full, StringComparison.OrdinalIgnoreCase));
            if (open != null) return open;
            if (!_files.TryGetValue(full, out var build) && (DefaultModel == null || !File.Exists(full) || (build = DefaultModel) == null))
                throw new Autodesk.Revit.Exceptions.FileNotFoundException("The file " + path + " does not exist.");
            var doc = build(this);
            doc.PathName = full;
            doc.Title = Path.GetFileNameWithoutExtension(full);
            RaiseOpened(doc);
            return doc;
        }
        internal void CloseDocument(Document d)
        {
            RaiseClosing(d);
            OpenDocuments.Erase(d);
            RaiseClosed(d.GetHashCode());
        }
        public static void DoEvents() { }
    }
    public partial class FailureDefinitionRegistry { }
}

namespace Autodesk.Revit.DB.Events
{
    public enum RevitAPIEventStatus { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public partial class RevitAPIEventArgs : EventArgs
    {
        public bool Cancellable => true;
        public bool IsCancelled() => _cancelled;
        public void Cancel() => _cancelled = true;
        bool _cancelled;
    }
    public partial class RevitAPIPostDocEventArgs : RevitAPIEventArgs
    {
        internal RevitAPIPostDocEventArgs(Document d) { Document = d; }
        public Document Document { get; }
        public RevitAPIEventStatus Status { get; internal set; } = RevitAPIEventStatus.Succeeded;
    }
    public partial class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs { public DocumentOpenedEventArgs(Document d) : base(d) { } }
    public partial class DocumentCreatedEventArgs : RevitAPIPostDocEventArgs { public DocumentCreatedEventArgs(Document d) : base(d) { } }
    public partial class DocumentSavedEventArgs : RevitAPIPostDocEventArgs { public DocumentSavedEventArgs(Document d) : base(d) { } }
    public partial class DocumentSynchronizedWithCentralEventArgs : RevitAPIPostDocEventArgs { public DocumentSynchronizedWithCentralEventArgs(Document d) : base(d) { } }
    public partial class DocumentSavedAsEventArgs : RevitAPIPostDocEventArgs
    {
        public DocumentSavedAsEventArgs(Document d, string originalPath) : base(d) { OriginalPath = originalPath; }
        public string OriginalPath { get; }
    }
    public partial class DocumentOpeningEventArgs : RevitAPIEventArgs { public string PathName { get; set; } }
    public partial class DocumentClosingEventArgs : RevitAPIEventArgs
    {
        public DocumentClosingEventArgs(Document d) { Document = d; }
        public Document Document { get; }
        public int DocumentId => Document.GetHashCode();
    }
    public partial class DocumentClosedEventArgs : RevitAPIEventArgs
    {
        public DocumentClosedEventArgs(int id) { DocumentId = id; }
        public int DocumentId { get; }
        public RevitAPIEventStatus Status => RevitAPIEventStatus.Succeeded;
    }
    public partial class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        public Document GetDocument() => null;
    }
    public partial class DocumentWorksharingEnabledEventArgs : RevitAPIEventArgs
    {
        public DocumentWorksharingEnabledEventArgs(Document d) { _doc = d; }
        readonly Document _doc;
        public Document GetDocument() => _doc;
    }
    public partial class FailuresProcessingEventArgs : RevitAPIEventArgs
    {
        readonly FailuresAccessor _accessor;
        public FailuresProcessingEventArgs(FailuresAccessor a) { _accessor = a; }
        public FailuresAccessor GetFailuresAccessor() => _accessor;
        public FailureProcessingResult ProcessingResult { get; private set; } = FailureProcessingResult.Continue;
        public void SetProcessingResult(FailureProcessingResult r) => ProcessingResult = r;
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Automatic, Manual, ReadOnly }
    public enum RegenerationOption { Automatic, Manual }
    public enum JournalingMode { UsingCommandData, NoCommandData }
    [AttributeUsage(AttributeTargets.Class)]
    public partial class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode mode) { Mode = mode; } public TransactionMode Mode { get; } }
    [AttributeUsage(AttributeTargets.Class)]
    public partial class RegenerationAttribute : Attribute { public RegenerationAttribute(RegenerationOption option) { Option = option; } public RegenerationOption Option { get; } }
    [AttributeUsage(AttributeTargets.Class)]
    public partial class JournalingAttribute : Attribute { public JournalingAttribute(JournalingMode mode) { Mode = mode; } public JournalingMode Mode { get; } }
}

namespace Autodesk.Revit.Exceptions
{
    public partial class ApplicationException : System.ApplicationException { public ApplicationException() { } public ApplicationException(string m) : base(m) { } }
    public partial class InvalidOperationException : ApplicationException { public InvalidOperationException() { } public InvalidOperationException(string m) : base(m) { } }
    public partial class ArgumentException : ApplicationException { public ArgumentException() { } public ArgumentException(string m) : base(m) { } }
    public partial class ArgumentNullException : ArgumentException { public ArgumentNullException() { } public ArgumentNullException(string m) : base(m) { } }
    public partial class ArgumentOutOfRangeException : ArgumentException { public ArgumentOutOfRangeException() { } public ArgumentOutOfRangeException(string m) : base(m) { } }
    public partial class InvalidObjectException : InvalidOperationException { public InvalidObjectException() { } public InvalidObjectException(string m) : base(m) { } }
    public partial class ModificationForbiddenException : InvalidOperationException { public ModificationForbiddenException() { } }
    public partial class IOException : ApplicationException { public IOException() { } public IOException(string m) : base(m) { } }
    public partial class FileNotFoundException : IOException { public FileNotFoundException() { } public FileNotFoundException(string m) : base(m) { } }
    public partial class FileAccessException : IOException { public FileAccessException() { } public FileAccessException(string m) : base(m) { } }
    public partial class CorruptModelException : ApplicationException { public CorruptModelException() { } public CorruptModelException(string m) : base(m) { } }
    public partial class CentralModelException : ApplicationException { public CentralModelException() { } public CentralModelException(string m) : base(m) { } }
    public partial class CentralModelContentionException : CentralModelException { public CentralModelContentionException() { } }
    public partial class RevitServerException : ApplicationException { public RevitServerException() { } }
    public partial class OperationCanceledException : ApplicationException { public OperationCanceledException() { } public OperationCanceledException(string m) : base(m) { } }
    public partial class InternalException : ApplicationException { public InternalException() { } public InternalException(string m) : base(m) { } }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public partial class Field
    {
        internal Field(string name, Type type) { FieldName = name; ValueType = type; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }
    public partial class Schema
    {
        static readonly Dictionary<Guid, Schema> _all = new Dictionary<Guid, Schema>();
        internal readonly List<Field> Fields = new List<Field>();
        internal Schema(Guid guid, string name) { GUID = guid; SchemaName = name; }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public static Schema Lookup(Guid guid) => _all.TryGetValue(guid, out var s) ? s : null;
        internal static void Register(Schema s) => _all[s.GUID] = s;
        public Field GetField(string name) => Fields.FirstOrDefault(f => f.FieldName == name);
    }
    public enum AccessLevel { Public, Vendor, Application }
    public partial class FieldBuilder { }
    public partial class SchemaBuilder
    {
        readonly Schema _schema;
        public SchemaBuilder(Guid guid) { _schema = new Schema(guid, ""); }
        string _name;
        public Schema Finish()
        {
            var s = new Schema(_schema.GUID, _name ?? "");
            s.Fields.AddRange(_schema.Fields);
            Schema.Register(s);
            return s;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Entity
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(ExtensibleStorage.Schema schema) { Schema = schema; }
        public ExtensibleStorage.Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public T Get<T>(string field) => _values.TryGetValue(field, out var v) ? (T)v : default;
        public T Get<T>(ExtensibleStorage.Field field) => Get<T>(field.FieldName);
        public void Set<T>(string field, T value) => _values[field] = value;
        public void Set<T>(ExtensibleStorage.Field field, T value) => Set(field.FieldName, value);
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        readonly Autodesk.Revit.DB.Document _doc;
        internal Document(Autodesk.Revit.DB.Document doc) { _doc = doc; }
    }
    public partial class Application
    {
        internal Application(Autodesk.Revit.ApplicationServices.Application app) { }
        public Options NewGeometryOptions() => new Options();
    }
}
