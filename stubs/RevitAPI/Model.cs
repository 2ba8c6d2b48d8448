// Stand-in for the Revit API (RevitAPI.dll): links, model paths, worksets, transactions, units, printing and export options.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ModelPath
    {
        public ModelPath(string path) { Path = path ?? ""; }
        internal string Path { get; }
        public bool Empty => Path.Length == 0;
        public bool CloudPath { get; set; }
        public bool ServerPath { get; set; }
        public Guid GetModelGUID() => Guid.Empty;
        public Guid GetProjectGUID() => Guid.Empty;
        public string Region { get; set; } = "";
        public override string ToString() => Path;
    }
    public partial class FilePath : ModelPath { public FilePath(string path) : base(path) { } }
    public static partial class ModelPathUtils
    {
        public const string CloudRegionUS = "US";
        public const string CloudRegionEMEA = "EMEA";
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.Path ?? "";
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new ModelPath(path);
        public static ModelPath ConvertCloudGUIDsToCloudPath(string region, Guid project, Guid model) =>
            new ModelPath("cloud://" + region + "/" + project + "/" + model) { CloudPath = true, Region = region };
        public static bool IsValidUserVisibleFullServerPath(string path) => path != null && path.StartsWith("RSN://", StringComparison.OrdinalIgnoreCase);
    }

    public partial class ExternalFileReference
    {
        public ExternalFileReference(ModelPath path) { _path = path; }
        readonly ModelPath _path;
        public ModelPath GetPath() => _path;
        public ModelPath GetAbsolutePath() => _path;
        public PathType PathType { get; set; } = PathType.Absolute;
        public LinkedFileStatus GetLinkedFileStatus() => File.Exists(_path.ToString()) ? LinkedFileStatus.Loaded : LinkedFileStatus.NotFound;
    }
    public enum PathType { Relative, Absolute, Server, Cloud }

    public partial class RevitLinkType : ElementType
    {
        public RevitLinkType(Document document, string name, Document linked) : base(document)
        {
            Name = name; LinkedDocument = linked;
            Category = document.Settings.Categories.Get(BuiltInCategory.OST_RvtLinks);
            _ref = new ExternalFileReference(new ModelPath(linked?.PathName ?? name));
        }
        readonly ExternalFileReference _ref;
        internal Document LinkedDocument { get; set; }
        public AttachmentType AttachmentType { get; set; } = AttachmentType.Overlay;
        public bool IsNestedLink { get; set; }
        public bool IsFromLocalPath() => true;
        public ExternalFileReference GetExternalFileReference() => _ref;
        public static bool IsLoaded(Document document, ElementId typeId) => (document.GetElement(typeId) as RevitLinkType)?.LinkedDocument != null;
        public LinkLoadResult Load() => new LinkLoadResult { LoadResult = LinkedDocument != null ? LinkLoadResultType.LinkLoaded : LinkLoadResultType.LinkNotFound };
        public void Unload(ISaveSharedCoordinatesCallback callback) => LinkedDocument = null;
        public LinkedFileStatus GetLinkedFileStatus() => LinkedDocument != null ? LinkedFileStatus.Loaded : LinkedFileStatus.Unloaded;
        public ISet<ElementId> GetChildIds() => new HashSet<ElementId>();
        public ElementId GetParentId() => ElementId.InvalidElementId;
        public ElementId GetRootId() => Id;
    }
    public interface ISaveSharedCoordinatesCallback { }
    public partial class LinkLoadResult { public LinkLoadResultType LoadResult { get; set; } }
    public enum LinkLoadResultType { LinkLoaded, LinkNotFound, LinkOpenedInAnotherSession, SameModelAsHost }

    public partial class RevitLinkInstance : Instance
    {
        public RevitLinkInstance(Document document, RevitLinkType type) : base(document)
        {
            TypeId = type.Id; Name = type.Name; Category = type.Category;
        }
        public Document GetLinkDocument() => (Document.GetElement(TypeId) as RevitLinkType)?.LinkedDocument;
        public static RevitLinkInstance Create(Document document, ElementId typeId) => new RevitLinkInstance(document, (RevitLinkType)document.GetElement(typeId));
    }
    public partial class LinkElementId
    {
        public LinkElementId(ElementId hostId) { HostElementId = hostId; LinkInstanceId = ElementId.InvalidElementId; LinkedElementId = ElementId.InvalidElementId; }
        public LinkElementId(ElementId linkInstanceId, ElementId linkedId) { LinkInstanceId = linkInstanceId; LinkedElementId = linkedId; HostElementId = ElementId.InvalidElementId; }
        public ElementId HostElementId { get; }
        public ElementId LinkInstanceId { get; }
        public ElementId LinkedElementId { get; }
    }
    public partial class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; set; }
        public string ConvertToStableRepresentation(Document document) => document.GetElement(ElementId)?.UniqueId ?? "";
    }

    public partial class WorksetId : IEquatable<WorksetId>
    {
        public static readonly WorksetId InvalidWorksetId = new WorksetId(-1);
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public bool Equals(WorksetId other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => obj is WorksetId w && Equals(w);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(WorksetId a, WorksetId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
    }
    public partial class Workset
    {
        public Workset(WorksetId id, string name) { Id = id; Name = name; }
        public WorksetId Id { get; }
        public string Name { get; set; }
        public WorksetKind Kind { get; set; } = WorksetKind.UserWorkset;
        public bool IsOpen { get; set; } = true;
        public bool IsEditable { get; set; } = true;
        public bool IsVisibleByDefault { get; set; } = true;
        public string Owner { get; set; } = "";
        public Guid UniqueId { get; } = Guid.NewGuid();
        public bool IsValidObject => true;
    }
    public partial class WorksetTable
    {
        readonly Document _doc;
        internal readonly List<Workset> Items = new List<Workset>();
        internal WorksetTable(Document document) { _doc = document; }
        public Workset GetWorkset(WorksetId id) => Items.FirstOrDefault(w => w.Id == id);
        public Workset GetWorkset(Guid uniqueId) => Items.FirstOrDefault(w => w.UniqueId == uniqueId);
        public WorksetId GetActiveWorksetId() => Items.FirstOrDefault()?.Id ?? WorksetId.InvalidWorksetId;
        public static bool IsWorksetNameUnique(Document document, string name) => document.GetWorksetTable().Items.All(w => w.Name != name);
    }
    public partial class FilteredWorksetCollector : IEnumerable<Workset>
    {
        IEnumerable<Workset> _items;
        public FilteredWorksetCollector(Document document) { _items = document.GetWorksetTable().Items.ToList(); }
        public FilteredWorksetCollector OfKind(WorksetKind kind) { _items = _items.Where(w => w.Kind == kind).ToList(); return this; }
        public IList<Workset> ToWorksets() => _items.ToList();
        public ICollection<WorksetId> ToWorksetIds() => _items.Select(w => w.Id).ToList();
        public IEnumerator<Workset> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public partial class WorksetConfiguration
    {
        readonly List<WorksetId> _open = new List<WorksetId>();
        readonly List<WorksetId> _closed = new List<WorksetId>();
        public WorksetConfiguration() : this(WorksetConfigurationOption.OpenAllWorksets) { }
        public WorksetConfiguration(WorksetConfigurationOption option) { Option = option; }
        public WorksetConfigurationOption Option { get; }
        public void Open(IList<WorksetId> ids) => _open.AddRange(ids);
        public void Close(IList<WorksetId> ids) => _closed.AddRange(ids);
        internal bool IsOpen(WorksetId id) => _open.Contains(id) || (Option == WorksetConfigurationOption.OpenAllWorksets && !_closed.Contains(id));
    }
    public partial class WorksetPreview
    {
        public WorksetPreview(WorksetId id, string name) { Id = id; Name = name; }
        public WorksetId Id { get; }
        public string Name { get; }
        public bool IsDefaultWorkset { get; set; }
        public string Owner { get; set; } = "";
        public Guid UniqueId { get; } = Guid.NewGuid();
    }
    public partial class OpenOptions
    {
        WorksetConfiguration _worksets = new WorksetConfiguration();
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
        public bool Audit { get; set; }
        public bool AllowOpeningLocalByWrongUser { get; set; }
        public bool IgnoreExtensibleStorageSchemaConflict { get; set; }
        public void SetOpenWorksetsConfiguration(WorksetConfiguration c) => _worksets = c;
        public WorksetConfiguration GetOpenWorksetsConfiguration() => _worksets;
    }
    public partial class ReloadLatestOptions { }
    public partial class RelinquishOptions
    {
        public RelinquishOptions(bool relinquishEverything)
        {
            StandardWorksets = ViewWorksets = FamilyWorksets = UserWorksets = CheckedOutElements = relinquishEverything;
        }
        public bool StandardWorksets { get; set; }
        public bool ViewWorksets { get; set; }
        public bool FamilyWorksets { get; set; }
        public bool UserWorksets { get; set; }
        public bool CheckedOutElements { get; set; }
    }
    public partial class TransactWithCentralOptions { public bool IsWaitingForLockedCentralEnabled { get; set; } }
    public partial class SynchronizeWithCentralOptions
    {
        public string Comment { get; set; }
        public bool Compact { get; set; }
        public bool SaveLocalBefore { get; set; }
        public bool SaveLocalAfter { get; set; }
        public void SetRelinquishOptions(RelinquishOptions options) { }
    }
    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }
    public enum ModelUpdatesStatus { CurrentWithCentral, UpdatedInCentral, DeletedInCentral, NotYetInCentral }
    public partial class WorksharingTooltipInfo
    {
        public string Creator { get; set; } = "";
        public string Owner { get; set; } = "";
        public string LastChangedBy { get; set; } = "";
    }
    public static partial class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId id) => CheckoutStatus.NotOwned;
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId id, out string owner) { owner = ""; return CheckoutStatus.NotOwned; }
        public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId id) => ModelUpdatesStatus.CurrentWithCentral;
        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId id) => new WorksharingTooltipInfo();
        public static IList<WorksetPreview> GetUserWorksetInfo(ModelPath path) => new List<WorksetPreview>();
        public static RelinquishedItems RelinquishOwnership(Document document, RelinquishOptions options, TransactWithCentralOptions central) => new RelinquishedItems();
    }
    public partial class RelinquishedItems { }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }
    /// <summary>Marks the document modifiable while it runs; the in-memory model applies changes at once.</summary>
    public partial class Transaction : IDisposable
    {
        readonly Document _doc;
        public Transaction(Document document) { _doc = document; }
        public Transaction(Document document, string name) { _doc = document; Name = name; }
        public string Name { get; set; }
        TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionStatus Start()
        {
            if (_doc.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is already open.");
            _doc.IsModifiable = true; return _status = TransactionStatus.Started;
        }
        public TransactionStatus Start(string name) { Name = name; return Start(); }
        public TransactionStatus Commit() { _doc.IsModifiable = false; _doc.IsModified = true; return _status = TransactionStatus.Committed; }
        public TransactionStatus RollBack() { _doc.IsModifiable = false; return _status = TransactionStatus.RolledBack; }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public bool IsValidObject => true;
        FailureHandlingOptions _fho = new FailureHandlingOptions();
        public FailureHandlingOptions GetFailureHandlingOptions() => _fho;
        public void SetFailureHandlingOptions(FailureHandlingOptions o) => _fho = o;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }
    public partial class SubTransaction : IDisposable
    {
        public SubTransaction(Document document) { }
        public TransactionStatus Start() => TransactionStatus.Started;
        public TransactionStatus Commit() => TransactionStatus.Committed;
        public TransactionStatus RollBack() => TransactionStatus.RolledBack;
        public void Dispose() { }
    }
    public partial class TransactionGroup : IDisposable
    {
        public TransactionGroup(Document document, string name = null) { }
        public TransactionStatus Start() => TransactionStatus.Started;
        public TransactionStatus Assimilate() => TransactionStatus.Committed;
        public TransactionStatus RollBack() => TransactionStatus.RolledBack;
        public void Dispose() { }
    }
    public partial class FailureHandlingOptions
    {
        public IFailuresPreprocessor Preprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { Preprocessor = p; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool v) => this;
        public FailureHandlingOptions SetForcedModalHandling(bool v) => this;
        public FailureHandlingOptions SetDelayedMiniWarnings(bool v) => this;
    }
    public interface IFailuresPreprocessor { FailureProcessingResult PreprocessFailures(FailuresAccessor accessor); }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public partial class FailureMessageAccessor
    {
        public FailureSeverity GetSeverity() => FailureSeverity.Warning;
        public string GetDescriptionText() => "";
    }
    public partial class FailuresAccessor
    {
        internal readonly List<FailureMessageAccessor> Messages = new List<FailureMessageAccessor>();
        public IList<FailureMessageAccessor> GetFailureMessages() => Messages;
        public void DeleteAllWarnings() => Messages.RemoveAll(m => m.GetSeverity() == FailureSeverity.Warning);
        public void DeleteWarning(FailureMessageAccessor m) => Messages.Remove(m);
        public FailureSeverity GetSeverity() => Messages.Count == 0 ? FailureSeverity.None : Messages.Max(m => m.GetSeverity());
        public void ResolveFailure(FailureMessageAccessor m) => Messages.Remove(m);
    }

    /// <summary>A unit, spec or group identifier, as Revit 2021 and later name them.</summary>
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => obj is ForgeTypeId f && Equals(f);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }
    public static partial class SpecTypeId
    {
        public static partial class Boolean { public static ForgeTypeId YesNo => new ForgeTypeId("autodesk.spec.aec:yesno-1.0.0"); }
        public static partial class Int { public static ForgeTypeId Integer => new ForgeTypeId("autodesk.spec.aec:integer-1.0.0"); }
        public static partial class String { public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec.aec:text-1.0.0"); }
        public static ForgeTypeId Number => new ForgeTypeId("autodesk.spec.aec:number-2.0.0");
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area => new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume => new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle => new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
    }
    public static partial class GroupTypeId
    {
        public static ForgeTypeId IdentityData => new ForgeTypeId("autodesk.parameter.group:identityData-1.0.0");
    }
    public static partial class UnitTypeId
    {
        public static ForgeTypeId Feet => new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Meters => new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Millimeters => new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
    }
    public static partial class UnitUtils
    {
        const double FeetPerMeter = 1 / 0.3048;
        static double Factor(ForgeTypeId unit) => unit?.TypeId.Contains(":meters") == true ? FeetPerMeter
            : unit?.TypeId.Contains(":millimeters") == true ? FeetPerMeter / 1000 : 1.0;
        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value * Factor(unit);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value / Factor(unit);
        public static bool IsMeasurableSpec(ForgeTypeId spec) =>
            spec != null && spec.TypeId.StartsWith("autodesk.spec.aec:") && !spec.TypeId.StartsWith("autodesk.spec.aec:number");
        public static string GetTypeCatalogStringForSpec(ForgeTypeId spec) =>
            spec?.TypeId.Contains("length") == true ? "LENGTH" : spec?.TypeId.Contains("area") == true ? "AREA"
            : spec?.TypeId.Contains("volume") == true ? "VOLUME" : spec?.TypeId.Contains("angle") == true ? "ANGLE" : "OTHER";
    }
    public static partial class LabelUtils
    {
        public static string GetLabelFor(BuiltInParameter p) => p.ToString();
        public static string GetLabelFor(BuiltInCategory c) => c.ToString().Replace("OST_", "");
        public static string GetLabelFor(BuiltInParameterGroup g) => g.ToString().Replace("PG_", "");
        public static string GetLabelForGroup(ForgeTypeId group) => group?.TypeId.Contains("identityData") == true ? "Identity Data" : "Other";
        public static string GetLabelForSpec(ForgeTypeId spec) => UnitUtils.GetTypeCatalogStringForSpec(spec);
    }
    public enum UnitSystem { Imperial, Metric }
    public partial class Units
    {
        public Units(UnitSystem system) { System = system; }
        public UnitSystem System { get; }
        public FormatOptions GetFormatOptions(ForgeTypeId spec) =>
            new FormatOptions(System == UnitSystem.Metric ? UnitTypeId.Millimeters : UnitTypeId.Feet);
    }
    public partial class FormatOptions
    {
        public FormatOptions(ForgeTypeId unit) { _unit = unit; }
        readonly ForgeTypeId _unit;
        public ForgeTypeId GetUnitTypeId() => _unit;
        public double Accuracy { get; set; } = 1;
    }
}
