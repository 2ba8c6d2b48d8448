/*
 * Maps index-based path, stream and size queries of a CAD content onto a location list that is
 * deserialized from, and serialized back into, its database response, and persists single-entry
 * changes in a transaction. A Cad document owns up to three such contents (property,
 * user_property, body), created lazily by the matching responce setters; its size and revision ids
 * are summed over whichever exist. Scene hierarchy loading opens a properties SQLite database,
 * builds a node tree and stores its root on the link. Persistent model data is read from the
 * hierarchy nodes of the same database and flagged by whether each scene id exists among the
 * viewer revision's cad parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using amazon.lib;
using SQLite;
using ralveto.db;
using vim;
using Task = System.Threading.Tasks.Task;
using TaskCancelException = System.Threading.Tasks.TaskCanceledException;


namespace ralveto {
    using static ralveto.Utils;
	using SQLite = SQLite.SQLite3;
	using SQLiteConnection = SQLite.SQLiteConnection;

	using Exception = System.Exception;

	public partial class Project
	{
		#region CadContent
		public class CadContent: Content
		{
			#region content_property_location
			/// <summary>
			/// Null until the responce setter receives location bytes; while null, Pathes returns
			/// 0, so every index method treats any index as out of range and never dereferences
			/// this field.
			/// </summary>
			VimedsLocation location;

			/// <summary>
			/// Returns null for an out-of-range index; otherwise builds the path from the entry's
			/// file_name and the optional branch folder.
			/// </summary>
			public override string? LocalPathByIndex(int indx, string? branchFolder = null) {
				var loc = GetLocation(indx);
				if (loc == null)
					return null;
				return localPath(loc.file_name, branchFolder);
			}

			/// <summary>
			/// The full path built here is the single input that the existence check and stream
			/// methods below work from.
			/// </summary>
			public override string? FullLocalPathByIndex(int indx, string? branchFolder = null) {
				return fullLocalPath(LocalPathByIndex(indx, branchFolder));
			}

			public override bool IsLocalExistByIndex(int indx, string? branchFolder = null) {
				return isLocalExist(FullLocalPathByIndex(indx, branchFolder));
			}

			public override System.IO.Stream? GetStreamByIndex(int indx, string? branchFolder = null) {
				return getStream(FullLocalPathByIndex(indx, branchFolder));
			}

			/// <summary>
			/// Passes string.Empty rather than the null default as the branch folder.
			/// </summary>
			public override string CloudPathByIndex(int indx) {
				return LocalPathByIndex(indx, string.Empty)!;
			}

			public override int Pathes() {
				return location?.list.Count ?? 0;
			}

			/// <summary>
			/// The bounds check guards the list access: with two entries, indices 0 and 1 return
			/// them and 2 or -1 return null.
			/// </summary>
			public override ItemLocation? GetLocation(int indx) {
				int pathes = Pathes();
				if (indx < 0 || indx >= pathes)
					return null;
				return location.list[indx];
			}

			/// <summary>
			/// An index is empty when it is out of range or its entry has no file name.
			/// </summary>
			public override bool IsEmpty(int indx) {
				var loc = GetLocation(indx);
				if (loc == null)
					return true;
				return string.IsNullOrEmpty(loc.file_name);
			}

			/// <summary>
			/// Replaces the in-memory entry before the transaction, so the responce getter inside
			/// it serializes the new list; the entry stays replaced even when the commit fails.
			/// Returns true only for an Ok commit result.
			/// </summary>
			public override bool UpdateLocation(int indx, ItemLocation location) {

				int pathes = Pathes();
				if (indx < 0 || indx >= pathes)
					return false;

				var old_file_name = this.location.list[indx].file_name;
				this.location.list[indx] = location;

				// Keeps SIZE in the log line unless the lambda runs and copies the row's real
				// content type.
				var type = DocumentContentType.SIZE;
				var result = project.try_transaction_commit(dbc => {
					var rsp = responce;

					var dc = dbc.Find<DocumentContent>(content_id);
					type = dc.type;
					Update(dbc, dc, rsp.location);
					return ResultInfo.Ok;
				});

				// A changed file name is logged as old and new names on two lines, an unchanged
				// one on a single line.
				if (old_file_name != location.file_name) {
					Log.Write(string.Format("CadContent.UpdateLoc #{0}:{1} '{2}'->", indx, type, old_file_name));
					Log.Write(string.Format("                     '{0}' [{1}]", location.file_name, result));
				} else Log.Write(string.Format("CadContent.UpdateLoc #{0}:{1} '{2}' [{3}]",
					indx, type, location.file_name, result));

				return result.res == Result.Ok;
			}

			/// <summary>
			/// A null argument is compared as a null location; bytes that fail to deserialize are
			/// logged and count as not equal.
			/// </summary>
			public override bool IsLocalEquals(byte[] otherLocation) {
				VimedsLocation l = null;
				if (otherLocation != null) {
					try {
						l = VimedsLocation.Deserialize(otherLocation);
					} catch (Exception e) {
						Log.Write(e.ToString());
						return false;
					}
				}
				return VimedsLocation.IsLocalEquals(location, l);
			}

			public override long FilesSize { get { return location?.FilesSize ?? 0; } }
			#endregion content_property_location

			/// <summary>
			/// The getter overwrites the base response's location with the current list serialized;
			/// the setter deserializes only non-null location bytes, so a response without them
			/// keeps the previous location.
			/// </summary>
			public override Responce responce {
				get {
					var rsp = base.responce;
					if (location != null) {
						rsp.location = vim.VimedsLocation.SerializeToBytes(location);
					}
					return rsp;
				}
				set {
					base.responce = value;
					if (value.location != null) {
						location = VimedsLocation.Deserialize(value.location);
					}
				}
			}

			public override bool RequiredForOpenProject { get { return true; } }

			public override bool RequiredForLoad3D { get { return true; } }

			/// <summary>
			/// Assigns through the responce setter so the location list is deserialized at
			/// construction.
			/// </summary>
			public CadContent(Project project, Responce responce) : this(project) {
				this.responce = responce;
			}

			public CadContent(Project project) : base(project) {
			}
		}
		#endregion CadContent


		#region Cad
		public partial class Cad : Document, ISceneWithOldTask
		{
			int link_id;

			public vim.ImportLocalLocation? import_local { get; private set; }

			public const int CadIdInFactory = 1;

			/// <summary>
			/// The primary content: IsEmpty and the database opens below depend on its first path.
			/// </summary>
			public CadContent? property { get; private set; }

			public CadContent? user_property { get; private set; }

			[System.Obsolete("Always null in v5. Use `property` instead")]
			public CadContent? body { get; private set; }

			public vim.LinkLocation? link { get; private set; }

			vim.UnitTransform unitTransform;

			#region instance data, implementation of areas
			public int LinkId { get => link_id; }

		#region IScene ifc
			/// <summary>
			/// to access body part of Document-class hierarchy from implementation
			/// of `vim.ISceneWithOldTask` abstraction
			/// </summary>
			[System.Obsolete("Always null in v5. Use `property` instead")]
			public override ralveto.Project.IContent? Body { get => body; }

			/// <summary>
			/// True when property is missing, has no entry 0, or entry 0 has no file name.
			/// </summary>
			public bool IsEmpty { get => property?.IsEmpty(0) ?? true; }
		#endregion IScene ifc
			#endregion instance data, implementation of areas

			#region instance methods, implementation of areas
			/// <summary>
			/// Format "N" needs 32 hex digits without hyphens; any other form throws
			/// FormatException before hashing.
			/// </summary>
			public static ulong GetEvvirelId(string cadUuid) {
				var cad_uu = Guid.ParseExact(cadUuid, "N");
				return vim.Hash.Long(cad_uu, 0);
			}

			/// <summary>
			/// Appends each present content's revision id to the base list, in the order property,
			/// user_property, body.
			/// </summary>
			protected override List<int> getContentRevisionIds() {
				var rev_ids = base.getContentRevisionIds();

				if (property != null) rev_ids.Add(property.revision_id);
				if (user_property != null) rev_ids.Add(user_property.revision_id);
				if (body != null) rev_ids.Add(body.revision_id);

				return rev_ids;
			}

			#region RevisionRouting
			/// <summary>
			/// Cad does no revision routing: SelectRevision gives null and RestoreRevision false
			/// for any revision.
			/// </summary>
			public override IDocument? SelectRevision(ProjectRev revision) {
				return null;
			}

			public override bool RestoreRevision(ProjectRev revision) {
				return false;
			}
			#endregion RevisionRouting

			/// <summary>
			/// Missing contents count as zero bytes.
			/// </summary>
			public override long FilesSize {
				get {
					long ret = 0;
					ret += property?.FilesSize ?? 0;
					ret += user_property?.FilesSize ?? 0;
					ret += body?.FilesSize ?? 0;
					return ret;
				}
			}

			/// <summary>
			/// Null drops the content; otherwise an existing CadContent is reused and only its
			/// response replaced, so holders of the object see the update. The two setters below
			/// follow the same rule.
			/// </summary>
			public Responce? property_responce {
				get => property?.responce;
				set {
					if (value == null) {
						property = null;
					} else {
						if (property == null) property = new CadContent(project);
						property.responce = value;
					}
				}
			}

			public Responce? user_property_responce {
				get => user_property?.responce;
				set {
					if (value == null) {
						user_property = null;
					} else {
						if (user_property == null) user_property = new CadContent(project);
						user_property.responce = value;
					}
				}
			}

			public Responce? body_responce {
				get => body?.responce;
				set {
					if (value == null) {
						body = null;
					} else {
						if (body == null) body = new CadContent(project);
						body.responce = value;
					}
				}
			}

			/// <summary>
			/// When TryBuild fails, the link's root fields are left as they were.
			/// </summary>
			private static void LoadSceneHierarchyImpl(
				VimedTreeNodeHierarchyBuilder builder, vim.LinkLocation link) 
			{
				if (builder.TryBuild(out var rootNode)) {
					// Compatibility: set both roots and single root fields
					link.roots = new List<VimedTreeNode> { rootNode };
					link.root = rootNode;
				}
			}

			/// <summary>
			/// Opens the database read-only; a database without a Hierarhy table counts as success
			/// with nothing loaded. Failure to wrap the connection, or any exception, is logged and
			/// returns false.
			/// </summary>
			public static bool prj5_LoadSceneHierarchy(string dbPath, vim.LinkLocation link,
													   string? projPathForLog = null)
			{
				try
				{
				using var sqlTxtImport = new SQLiteConnection(new SQLiteConnectionString(
					dbPath, SQLiteOpenFlags.ReadOnly, true, storeTimeSpanAsTicks: true));

				// GetTableInfo yields no columns for a missing table, which is how absence is
				// detected.
				var columns = sqlTxtImport.GetTableInfo("Hierarhy");
				if(columns is null || columns.Count == 0) return true;

				if (!Props5.DBConnection.NewLiteNoPool(sqlTxtImport, out var dbc).IsOk) {
					Log.Write("prj5_LoadSceneHierarchy: Something is wrong when tried to open: '" +
					          Utils.SafeMakeRelativePath(projPathForLog, dbPath) + "'");
					return false;
				}
				using (dbc){
					LoadSceneHierarchyImpl(
						new VimedTreeNodeHierarchyBuilder(dbc),
						link);
				}

				return true;
				} catch (Exception e) {
				Log.WriteException($"prj5_LoadSceneHierarchy '{Utils.SafeMakeRelativePath(projPathForLog, dbPath)}'", e);
				return false;
				}
			}

			/// <summary>
			/// Needs a link to hold the tree; without one it warns and returns false.
			/// </summary>
			public bool LoadSceneHierarchy(string dbPath, string? projPathForLog = null) {
				if (link == null) {
					Log.WarningOnce(3, $"LoadSceneHierarchy: cad: '{GetModelName()}': link is null");
					return false;
				} else return prj5_LoadSceneHierarchy(dbPath, link, projPathForLog);
			}

			/// <summary>
			/// Opens the database through this document rather than a path and builds with
			/// MergeDataVtnHierBuilder; it returns without loading when the Cad is empty, the link
			/// is null or the open fails.
			/// </summary>
			public void LoadSceneHierarchyImportOnly() {
				if (IsEmpty) {
					Log.Write($"Skip LoadSceneHierarchyImportOnly as Cad is empty (has no properties file)");
					return;
				}
				if (link == null) {
					Log.WarningOnce(3, $"LoadSceneHierarchyImportOnly: cad: '{GetModelName()}': link is null");
					return;
				}
				
				using var stopwatch = new Utils.LogStopwatch("LoadSceneHierarchyImportOnly", null, true, true, 10); 
				if (!Props5.DBConnection.Open(this, null, lite: true, out var dbc).IsOk)
					return;
				using (dbc) {
					LoadSceneHierarchyImpl(
						new MergeDataVtnHierBuilder(dbc),
						link);
				}
			}

			/// <summary>
			/// Scene ids are collected from the viewer branch revision with the current project
			/// revision number, so the present flag reflects viewer contents, not the import.
			/// </summary>
			public (List<vim.ModelPersistentData> ModelsPersistentData, vim.PersistentExportOptions? PersistentExportOptions)
						GetModelsPersistentDataImportOnly(bool collectPersistentProperties)
			{
				var persistent_data = GetModelPersistentProperties(collectPersistentProperties);
				var viewer_rev = project.GetRevision(ProjectBranchType.viewer, 
					project.currentProjectRev.number);
				var scene_ids = new HashSet<string>(
					project.ExistingCadPartExternalUuids(id, viewer_rev));
				var models_persistent_data = new List<vim.ModelPersistentData>();
				// collectPersistentProperties prevents unusefull allocation and cycling
				if(collectPersistentProperties) {
					var attribComparer = new AttribBase.InternalComparer();

					foreach (var model_gid in persistent_data.Props3) {
						var model_props = model_gid.ToList();
						// First throws InvalidOperationException when a node lacks the id or scene
						// id attribute; the later ulong cast keeps the bits, so -1 becomes
						// 18446744073709551615.
						var revitid = (long)model_props.First(prop => 
							attribComparer.Equals(prop.Attrib, EntityAttributes.EvvirelIdAttrib)).Value.Long;
						var scene_id  =     model_props.First(prop => 
							attribComparer.Equals(prop.Attrib, EntityAttributes.EvvirelSceneIdAttrib)).Value.String;
						var model_present_in_project = scene_ids.Contains(scene_id);
						// Only the attributes listed in ModelPersistentAttribs become model
						// properties; the two id attributes are used just for matching.
						var model_properties = model_props.Where(prop => 
								ModelPersistentAttribs.Attribs.Contains(prop.Attrib, attribComparer))
							.Select(vim.ModelProperty.CreateFrom).ToList();
						models_persistent_data.Add(new vim.ModelPersistentData{
							ModelPresentInProject = model_present_in_project,
							EvvirelId = (ulong)revitid,
							ModelProperties = model_properties
						});
					}
				}

				vim.PersistentExportOptions? persistentExportOptions = null;
				if(persistent_data.Opts != null) {
					persistentExportOptions = vim.PersistentExportOptions.Deserialize(persistent_data.Opts);
				}
				return (ModelsPersistentData: models_persistent_data, PersistentExportOptions: persistentExportOptions);
			}

			#region Props
			/// <summary>
			/// Both halves of the result are empty when the Cad is empty or the database cannot be
			/// opened.
			/// </summary>
			private (IEnumerable<IEnumerable<Props5.AttribValue>> Props3, byte[]? Opts) GetModelPersistentProperties(bool collectPersistentProperties) {
					if (IsEmpty) return (Props3: Array.Empty<IEnumerable<Props5.AttribValue>>(), Opts: null);

					using var stopwatch = new Utils.LogStopwatch("GetModelPersistentProperties", null, true, true, 10);
					if (!Props5.DBConnection.Open(this, null, lite: true, out var dbc).IsOk)
						return (Props3: Array.Empty<IEnumerable<Props5.AttribValue>>(), Opts: null);
					using (dbc) {
						IEnumerable<IEnumerable<Props5.AttribValue>> props = Array.Empty<IEnumerable<Props5.AttribValue>>();
						if(collectPersistentProperties) {
							var lastListId = dbc.sqlc.ExecuteScalar<int>("SELECT MAX(id) FROM Hierarhy");
							// Node ids run from 2 to MAX(id): for MAX(id) = 5 the range is
							// 2,3,4,5; for MAX(id) = 1 it is empty. Node 1 is excluded here and
							// read below for the export options.
							var nodeRange = Enumerable.Range(2, lastListId - 1).ToArray();
						
							// The id attributes are added to the query so the caller can match
							// each node's values to a scene.
							var attribs = ModelPersistentAttribs.Attribs.ToList();
							attribs.Add(EntityAttributes.EvvirelSceneIdAttrib);
							attribs.Add(EntityAttributes.EvvirelIdAttrib);

							props = dbc.GetQuickAttribValues(nodeRange, attribs, null, 
								cached: false, 
								AttribBase.FlagsEnum.IgnoreCategoryUserName | AttribBase.FlagsEnum.IgnorePropertyUserName)
								.Values;
						}

						// options
						var sceneIds = new[] { 1 };
						var attribExportOptions = new List<AttribBase>{ EntityAttributes.RootModelPersistentExportOptionsAttrib };
						var options = dbc.GetQuickAttribValues(sceneIds,
							attribExportOptions, null, 
							cached: false, 
							AttribBase.FlagsEnum.None).Values;

						// Takes the blob of the first value of node 1, or null when the attribute
						// is absent.
						var optionsBytes = options.FirstOrDefault()?.FirstOrDefault()?.Value?.Blob;

						return (Props3: props, Opts: optionsBytes);
					}
				}
			#endregion Props
			#endregion instance methods, implementation of areas

			#region if..what upper models unused ?
			public Transform_d? matrix_d {get;private set;}
			public Transform_d? user_matrix_d {get;private set;}
			/// <summary>
			/// bUserIsMaster swaps the argument order of RelToAbs, choosing which matrix is applied
			/// relative to the other.
			/// </summary>
			public Transform_d? CombinedMatrix {
				get {
					if(bUserIsMaster)
						return Transform_d.RelToAbs(user_matrix_d, matrix_d);
					else
						return Transform_d.RelToAbs(matrix_d, user_matrix_d);
				}
			}

			public void InitMatrices() {
				// A single CreateIdentity result is assigned to both matrices.
				user_matrix_d = matrix_d = Transform_d.CreateIdentity();
			}

			public double UnitScale => unitScale;

			public Transform_d UpdateCadMatrix(vim.UnitTransform unitTransform)
			{
				return matrix_d = unitTransform.GetCadMatrix();
			}

			public Transform_d UpdateUserMatrix(vim.UnitTransform unitTransform)
			{
				// Also refreshes unitScale through the out argument, which UnitScale then exposes.
				return user_matrix_d = unitTransform.GetUserMatrix(out unitScale, false);
			}
			#endregion if..what upper models unused ?

			private const int ImportCandidateSimilarityPrefixLengthThreshold = 5;
		}
		#endregion class Cad
	}//class Project
}//ns ralveto
