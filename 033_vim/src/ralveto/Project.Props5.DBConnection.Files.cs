/*
 * Keeps a document's editable user-property database (props.db in the project's .user folder) in
 * step with the document's stored user-property content, and defines the per-document file
 * locations and attribute-reading helpers it uses. RestoreRevision opens or creates that edit
 * database and attaches the current and target user-property databases. Inside one committed
 * transaction it rewrites the edit data and logs, per element, the values that appear, change or
 * disappear between the two. The Files hierarchy supplies paths, content UUIDs and revision
 * lookups for either a Cad or a CadPart. QuickAttrib and CachedAttrib read one attribute's value
 * per entity through a prepared query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using amazon.lib;
using ralveto.db;
using vim;
using SQLite;
using DateTime = System.DateTime;

namespace ralveto {
	public partial class Project : IDisposable {

		public partial class Props5 {

			public partial class DBConnection : IEntitiesFactory, IDisposable {
				/// <summary>
				/// Moves the edit database to the user properties of to_rev. The cached attribute
				/// map comes first because every later comparison is driven by it. If the document
				/// has no target revision, or neither side has a user-property file, the edit props
				/// are deleted rather than rebuilt.
				/// </summary>
				internal ResultInfo RestoreRevision(ProjectRev to_rev) {
					var ret = project.UserProps.GetCacheMap(out var mapAttribs);
					if (!ret.IsOk) return ret;

					// A null result means the document does not exist at to_rev, which is treated
					// like an empty target.
					var to_files = files.GetRevision(to_rev);
					if (to_files == null) {
						deleteEditProps();
						return ResultInfo.Ok;
					}

					if (string.IsNullOrEmpty(files.UserPropsFullPath) &&
					    string.IsNullOrEmpty(to_files.UserPropsFullPath)) {
						deleteEditProps();
						return ResultInfo.Ok;
					}

					SharedSqlConnectionPool.SharedSqlc sharedSqlc = null;

					var editFullPath = files.EditFullPath;
					bool editCreated = false;
					try {
						// An existing edit file is reopened through the shared pool. Otherwise a
						// new one is created, and editCreated records that it starts empty, so the
						// clearing step inside the transaction can be skipped.
						if (File.Exists(editFullPath)) {
							Log.Write("Open edit props DB: '" + editFullPath + "'");
							sharedSqlc = files.doc.project.GetOrCreateSharedSqlc(editFullPath, false, _initFlags);
						}
						else {
							sharedSqlc = CreateEditTable(files.doc.project, editFullPath, _initFlags);
							editCreated = true;
						}
					}
					catch (Exception ex) {
						Log.Write("create edit db: " + editFullPath + ", ex: " + ex.ToString());
						// Only a connection nobody else references is released here, so a pooled
						// connection still used elsewhere survives the failure.
						sharedSqlc?.ReleaseNonReferenced();
						return ResultInfo.FromException(ex);
					}
					// The member keeps its own reference, separate from the local one used while
					// opening.
					_sharedSqlc = sharedSqlc.CopyReference();
					isExistEdit = true;


					// Each side is attached only when it has a path, so later queries may name
					// to_content or content only in the branches where that side exists.
					var to_exist = !string.IsNullOrEmpty(to_files.UserPropsFullPath);
					var exist = !string.IsNullOrEmpty(files.UserPropsFullPath);
					try {
						if (to_exist)
							sqlc.Execute("ATTACH DATABASE ? AS to_content", to_files.UserPropsFullPath);
						if (exist)
							sqlc.Execute("ATTACH DATABASE ? AS content", files.UserPropsFullPath);
					}
					catch (Exception ex) {
						Log.Write(ex.ToString());
						return ResultInfo.FromException(ex);
					}

					return try_transaction_commit(sqlc => {
						// A reused edit database still holds the previous revision's log and
						// tables, so both are wiped before the new state is written.
						if (!editCreated) {
							sqlc.Execute("DELETE FROM Log");
							dropEditTables(sqlc);
						}
						// Storage prop 1 is written with no prop and storage prop 2 with the
						// target UUID, so the edit database records which user-property content it
						// now mirrors.
						sqlc.InsertOrReplace(new DbStorageProp() { id = 1 });
						sqlc.InsertOrReplace(new DbStorageProp() { id = 2, prop = to_files.UserPropsUUID });

						if (to_exist) {
							if (exist) {
								// Identical paths mean the same file on both sides, so there is
								// nothing to compare and only the storage props change.
								if (!string.Equals(to_files.UserPropsFullPath, files.UserPropsFullPath)) {
#region for each attached user, let's compare changed links
									var core = "content.";
									string inRv;
									string inValue;

									string toCore = "to_content.";
									string toRv;
									string toValue;

									// changed/removed
									var attachedRvTables = getRvTables(sqlc, core);
									var attachedRvTables_to = getRvTables(sqlc, toCore);
									// Driven by the cached attribute map, not by the attached
									// files, so tables for attributes missing from the map are
									// ignored on both sides.
									foreach (var attachedRvTable in mapAttribs.Keys) {
										var ua = mapAttribs[attachedRvTable];
										if (attachedRvTables_to?.Contains(attachedRvTable) == true) {
											// need to compare with input (or if current does not have this table
											if (attachedRvTables?.Contains(attachedRvTable) == true) {
												// for each value in rv (attachedRvTable)
												var _id = ua.id.ToString();
												// Table names are built from the attribute id, e.g.
												// ua.id 12 gives content.RV12 and content.Value12,
												// and to_content.RV12 and to_content.Value12 on the
												// target side.
												inRv = $"{core}RV{_id}";
												inValue = $"{core}Value{_id}";
												toRv = $"{toCore}RV{_id}";
												toValue = $"{toCore}Value{_id}";

												// First pass, current to target: each current
												// element is looked up by evvirel_id in the target
												// RV table.
												var core_rvValues = sqlc.DeferredQuery<UserValue>($"SELECT * FROM {inRv}");
												foreach (var core_rvValue in core_rvValues) {
													// Elements are matched by evvirel_id in the target
													// RV table.
													var to_rvValue = sqlc.Find<UserValue>(core_rvValue.evvirel_id, toRv);
													if (to_rvValue != null) {
														var core_v = getValue(sqlc, ua, core_rvValue, inValue);
														var to_v = getValue(sqlc, ua, to_rvValue, toValue);

														List<long> evvirel_ids = new List<long>() { core_rvValue.evvirel_id };
														// A value is logged with op 0 only when it is new or
														// its hash differs. Example: element 7 with hash A
														// now and hash B in the target is logged and
														// written; with equal hashes it is written but not
														// logged.
														if (to_v != null && (core_v == null || core_v.Hash != to_v.Hash)) {
															addLog(sqlc, ua, 0, evvirel_ids, to_v);
														}
														if (to_v != null)
															insertOrReplace(sqlc, evvirel_ids, ua, to_v);
													}
													else {
														// The element is absent in the target, so it is
														// logged with op 1 and nothing is written for it.
														addLog(sqlc, ua, 1,
															new List<long>() { core_rvValue.evvirel_id });
													}
												}

												// Second pass, target to current: catches elements
												// that exist only in the target, which the first
												// pass never visits.
												var to_rvValues = sqlc.DeferredQuery<UserValue>($"SELECT * FROM {toRv}");
												foreach (var to_rvValue in to_rvValues) {
													var core_rvValue = sqlc.Find<UserValue>(to_rvValue.evvirel_id, inRv);
													if (core_rvValue == null) {
														var to_v = getValue(sqlc, ua, to_rvValue, toValue);
														if (to_v != null) {
															List<long> evvirel_ids = new List<long>() { to_rvValue.evvirel_id };
															addLog(sqlc, ua, 0, evvirel_ids, to_v);
															insertOrReplace(sqlc, evvirel_ids, ua, to_v);
														}
													}
												}

											}
											else {
												// core does not have this table
												var _id = ua.id.ToString();
												// The attribute exists only in the target, so every
												// target value with a non-null result is logged and
												// written. The in-prefixed names are reused here for
												// to_content tables.
												inRv = $"{toCore}RV{_id}";
												inValue = $"{toCore}Value{_id}";
												var to_rvValues = sqlc.DeferredQuery<UserValue>($"SELECT * FROM {inRv}");
												foreach (var to_rvValue in to_rvValues) {
													var to_v = getValue(sqlc, ua, to_rvValue, inValue);
													if (to_v != null) {
														List<long> evvirel_ids = new List<long>() { to_rvValue.evvirel_id };
														addLog(sqlc, ua, 0, evvirel_ids, to_v);
														insertOrReplace(sqlc, evvirel_ids, ua, to_v);
													}
												}
											}
										}
										else {
											// The attribute exists only in the current content, so
											// each of its elements is logged with op 1.
											if (attachedRvTables?.Contains(attachedRvTable) == true) {
												// removed
												var _id = ua.id.ToString();
												inRv = $"{core}RV{_id}";
												var core_rvValues = sqlc.DeferredQuery<UserValue>($"SELECT * FROM {inRv}");
												foreach (var core_rvValue in core_rvValues) {
													addLog(sqlc, ua, 1,
														new List<long>() { core_rvValue.evvirel_id });
												}
											}
										}
									}
#endregion
								}
							}
							else {
								// added
								var toCore = "to_content.";
								// No current user-property file: every target table known to the
								// attribute map is copied in and logged as added. Tables without a
								// map entry are skipped.
								var attachedRvTables = getRvTables(sqlc, toCore);
								if (attachedRvTables != null) {
									foreach (var attachedRvTable in attachedRvTables) {
										UserAttrib ua;
										if (mapAttribs.TryGetValue(attachedRvTable, out ua)) {
											var _id = ua.id.ToString();
											var rv = $"{toCore}RV{_id}";
											var value = $"{toCore}Value{_id}";
											var rvValues = sqlc.DeferredQuery<UserValue>($"SELECT * FROM {rv}");
											foreach (var rvValue in rvValues) {
												var v = getValue(sqlc, ua, rvValue, value);
												if (v != null) {
													List<long> evvirel_ids = new List<long>() { rvValue.evvirel_id };
													addLog(sqlc, ua, 0, evvirel_ids, v);
													insertOrReplace(sqlc, evvirel_ids, ua, v);
												}
											}
										}
									}
								}
							}
						}
						else {
							// removed
							var core = "content.";
							// No target user-property file: every element in known current tables
							// is logged with op 1 and nothing is inserted.
							var attachedRvTables = getRvTables(sqlc, core);
							if (attachedRvTables != null) {
								foreach (var attachedRvTable in attachedRvTables) {
									UserAttrib ua;
									if (mapAttribs.TryGetValue(attachedRvTable, out ua)) {
										var _id = ua.id.ToString();
										var rv = $"{core}RV{_id}";
										var rvValues = sqlc.DeferredQuery<UserValue>($"SELECT * FROM {rv}");
										foreach (var rvValue in rvValues) {
											addLog(sqlc, ua, 1, new List<long>() { rvValue.evvirel_id });
										}
									}
								}

							}
						}

						return ResultInfo.Ok;
					});
				}
				/// <summary>
				/// Resets by discarding the edit props, the same action RestoreRevision takes when
				/// the target has nothing to restore.
				/// </summary>
				internal void Reset() {
					deleteEditProps();
				}
				/// <summary>
				/// Format template: {0} selects the numbered EntityAttribValue table and ? binds
				/// the entity id.
				/// </summary>
				private static readonly string sqlRequestEntityAttribValue_ByTableNum = "SELECT eav.entity_id AS entity_id, eav.attrib_id AS attrib_id, eav.value_id AS value_id FROM EntityAttribValue{0} AS eav WHERE eav.entity_id == ?";
				/// <summary>
				/// Same pattern for the numbered Value table, keyed by value id.
				/// </summary>
				private static readonly string sqlRequestValue = "SELECT v.id AS id, v.value AS value FROM Value{0} AS v WHERE v.id == ?";
				/// <summary>
				/// Resettable cancellation flag backed by a CancellationTokenSource.
				/// </summary>
				public class UserCancelState {
					public CancellationToken Token => cancellationTokenSource.Token;
					public bool request {
						get => cancellationTokenSource.IsCancellationRequested;
						// Setting true cancels the current source. Setting false swaps in a fresh
						// source and disposes the old one, so tokens read from Token earlier stay
						// with the old, cancelled source.
						set {
							if (value) {
								cancellationTokenSource.Cancel();
							}
							else {
								var prev = cancellationTokenSource;
								cancellationTokenSource = new CancellationTokenSource();
								prev.Dispose();
							}
						}
					}
					CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
				}
				/// <summary>
				/// Reads one attribute for many entities through a single query proxy prepared in
				/// the constructor. The attribute's value type picks both the query and the row
				/// type used to read results.
				/// </summary>
				private class QuickAttrib {
					public Attrib attrib;
					QueryProxy proxy;
					/// <summary>
					/// Returns null when there is no proxy, the value type has no case, or the
					/// entity has no row.
					/// </summary>
					public Value GetValue(int entity_id) {
						if (proxy == null)
							return null;
						switch (attrib.value_type_enum) {
							case AttribBase.ValueType.Int64:
							case AttribBase.ValueType.Bool:
							case AttribBase.ValueType.DateTime: {
								// Int64, Bool and DateTime are stored directly in value_id.
								var a = proxy.As<EntityAttribValue>().With(entity_id).FirstOrDefault();
								if (a != null) return new Value(attrib.value_type_enum, a.value_id);
							}
								break;
							case AttribBase.ValueType.Double:
							case AttribBase.ValueType.DoubleLength:
							case AttribBase.ValueType.DoubleAngle:
							case AttribBase.ValueType.DoubleArea:
							case AttribBase.ValueType.DoubleVolume: {
								var a = proxy.As<EntityAttribValue>().With(entity_id).FirstOrDefault();
								if (a != null) {
									// Double kinds keep their 64-bit pattern in value_id.
									// DoubleLongUnion is set through Long and read back through
									// Double.
									var d = new DoubleLongUnion { Long = a.value_id };
									return new Value(attrib.value_type_enum, d.Double);
								}
							}
								break;
							case AttribBase.ValueType.IdentifierString:
							case AttribBase.ValueType.DisplayString: {
								var a = proxy.As<ValueString>().With(entity_id).FirstOrDefault();
								if (a != null) return new Value(attrib.value_type_enum, a.value);
							}
								break;
							case AttribBase.ValueType.SceneNode:
							case AttribBase.ValueType.Binary: {
								var a = proxy.As<ValueBlob>().With(entity_id).FirstOrDefault();
								if (a != null) return new Value((AttribBase.ValueType)attrib.value_type, a.value);
							}
								break;
						}
						return null;
					}
					/// <summary>
					/// value_id receives the row id of the string found. It is 0 and the result is
					/// null when nothing is found or the type is not a string type.
					/// </summary>
					public string GetString(int entity_id, out int value_id) {
						value_id = 0;
						if (proxy == null)
							return null;
						switch (attrib.value_type_enum) {
							case AttribBase.ValueType.DisplayString:
							case AttribBase.ValueType.IdentifierString: {
								var a = proxy.As<ValueString>().With(entity_id).FirstOrDefault();
								if (a != null) {
									value_id = a.id;
									return a.value;
								}
							}
								break;
						}
						return null;
					}
					public string GetString(int entity_id) {
						int id;
						return GetString(entity_id, out id);
					}
					/// <summary>
					/// Same contract as GetString, for SceneNode and Binary attributes.
					/// </summary>
					public byte[] GetBlob(int entity_id, out int value_id) {
						value_id = 0;
						if (proxy == null)
							return null;
						switch (attrib.value_type_enum) {
							case AttribBase.ValueType.SceneNode:
							case AttribBase.ValueType.Binary: {
								var a = proxy.As<ValueBlob>().With(entity_id).FirstOrDefault();
								if (a != null) {
									value_id = a.id;
									return a.value;
								}
							}
								break;
						}
						return null;
					}
					public byte[] GetBlob(int entity_id) {
						int id;
						return GetBlob(entity_id, out id);
					}
					/// <summary>
					/// Returns 0 both for a missing row and for non-Int64 types, so callers cannot
					/// tell a stored 0 from no value.
					/// </summary>
					public long GetLong(int entity_id) {
						if (proxy == null)
							return 0;
						switch (attrib.value_type_enum) {
							case AttribBase.ValueType.Int64: {
								var a = proxy.As<EntityAttribValue>().With(entity_id).FirstOrDefault();
								if (a != null) return a.value_id;
							}
								break;
						}
						return 0;
					}
					public AttribValue Get(int entity_id) {
						if (proxy == null)
							return null;
						Value v = GetValue(entity_id);
						if (v != null) return new AttribValue(attrib, v);
						return null;
					}
					/// <summary>
					/// Long-encoded types use makeRequestValueLong with EntityAttribValue rows.
					/// String and blob types use makeRequestValueBlob with ValueString or ValueBlob
					/// rows. Any other value type leaves proxy null, so every getter returns null
					/// or 0.
					/// </summary>
					public QuickAttrib(DBConnection dbc, Attrib attrib, bool forceUseStatementsCache = true) {
						this.attrib = attrib;
						switch (attrib.value_type_enum) {
							case AttribBase.ValueType.Int64:
							case AttribBase.ValueType.Bool:
							case AttribBase.ValueType.DateTime: {
								proxy = dbc.sqlc.QueryWith<EntityAttribValue>(dbc.makeRequestValueLong(attrib), forceUseStatementsCache);
							}
								break;
							case AttribBase.ValueType.Double:
							case AttribBase.ValueType.DoubleLength:
							case AttribBase.ValueType.DoubleAngle:
							case AttribBase.ValueType.DoubleArea:
							case AttribBase.ValueType.DoubleVolume: {
								proxy = dbc.sqlc.QueryWith<EntityAttribValue>(dbc.makeRequestValueLong(attrib), forceUseStatementsCache);
							}
								break;
							case AttribBase.ValueType.IdentifierString:
							case AttribBase.ValueType.DisplayString: {
								proxy = dbc.sqlc.QueryWith<ValueString>(dbc.makeRequestValueBlob(attrib), forceUseStatementsCache);
							}
								break;
							case AttribBase.ValueType.SceneNode:
							case AttribBase.ValueType.Binary: {
								proxy = dbc.sqlc.QueryWith<ValueBlob>(dbc.makeRequestValueBlob(attrib), forceUseStatementsCache);
							}
								break;
						}
					}
				}
				/// <summary>
				/// Wraps a QuickAttrib obtained through the connection's getQuickAttrib so single
				/// lookups run inside a transaction.
				/// </summary>
				public class CachedAttrib {
					DBConnection dbc;
					QuickAttrib quickAttrib;
					/// <summary>
					/// Exceptions are swallowed, so any failure, like a missing value, shows up
					/// only as null.
					/// </summary>
					public Value GetValue(int entity_id) {
						if (quickAttrib == null) return null;
						Value value = null;
						try {
							dbc.try_transaction(connection => {
								value = quickAttrib.GetValue(entity_id);
								return ResultInfo.Ok;
							});
						}
						catch {
						}
						return value;
					}
					internal CachedAttrib(DBConnection dbc, Attrib attrib, AttribBase.FlagsEnum flags = AttribBase.FlagsEnum.None) {
						this.dbc = dbc;
						quickAttrib = dbc.getQuickAttrib(attrib, true, flags);
					}
				}
				/// <summary>
				/// Describes where a document's property databases live and how its user-property
				/// content is stored and looked up. Only the subclasses produced by New fill in the
				/// paths and storage.
				/// </summary>
				internal abstract class Files {
					public const string Folder = ".user";
					public const string EditFileName = "props.db";
					public Document doc { get; protected set; }
					/// <summary>
					/// Example: SubFolder "abc" gives .user/abc/props.db, combined under the
					/// project folder by EditFullPath.
					/// </summary>
					public string editLocalPath => Path.Combine(Path.Combine(Folder, SubFolder), EditFileName);
					public string EditFullPath => Path.Combine(doc.project.Prj4_FolderPath(), editLocalPath);
					/// <summary>
					/// The base returns null, which Path.Combine rejects, so the path members need
					/// a subclass that supplies a folder.
					/// </summary>
					protected virtual string SubFolder => null;
					public Action<SQLiteConnection> icu_init;
					public virtual string PropsFullPath => null;
					public virtual string PropsPathForLog => PropsFullPath;
					public virtual string UserPropsFullPath => null;
					public virtual string UserPropsUUID => null;
					public string GetUserPropsLocalPath(string file_name) {
						return Path.Combine(Path.Combine(Folder, SubFolder), file_name);
					}
					/// <summary>
					/// Combining a one-element array returns that element, so this is the project
					/// folder joined with the local path.
					/// </summary>
					public string GetUserPropsFullPath(string file_name) {
						return Path.Combine(new string[] {
							Path.Combine(doc.project.Prj4_FolderPath(), GetUserPropsLocalPath(file_name))
						});
					}
					/// <summary>
					/// Base defaults report no content, succeed without doing anything, and return
					/// no revision.
					/// </summary>
					public virtual ResultInfo isExistContent(string uuid, out bool exist) {
						exist = false;
						return ResultInfo.Ok;
					}
					public virtual ResultInfo DeleteUserContent() { return ResultInfo.Ok; }
					public virtual ResultInfo InsertUserContent(string content_uuid, string file_name) { return ResultInfo.Ok; }
					public virtual Props5.DBConnection.Files GetRevision(ProjectRev rev) { return null; }
					/// <summary>
					/// Only Cad and CadPart documents get a Files object. Any other document yields
					/// null.
					/// </summary>
					public static Files New(Document doc, Action<SQLiteConnection> icu_init) {
						switch (doc) {
							case Cad cad: return new CadFiles(cad, icu_init);
							case CadPart cad_part: return new CadPartFiles(cad_part, icu_init);
						}
						return null;
					}
				}
				private class CadFiles : Files {
					Cad cad => doc as Cad;
					protected override string SubFolder => cad.uuid;
					/// <summary>
					/// Paths come from the first location, index 0, of the relevant content, and
					/// are null when the content is absent.
					/// </summary>
					public override string PropsFullPath => cad.property?.FullLocalPathByIndex(0);
					public override string PropsPathForLog => cad.property?.LocalPathByIndex(0);
					public override string UserPropsFullPath => cad.user_property?.FullLocalPathByIndex(0);
					public override string UserPropsUUID {
						get {
							var content = cad.user_property;
							if (content != null) {
								string contentUUID = null;
								// Read-only lookup in a rolled-back transaction. Its result is not
								// checked, so a failed lookup returns null.
								cad.project.try_transaction_rollback(dbc => {
									contentUUID = dbc.Find<DocumentContentUUID>(content.content_id).uuid;
									return ResultInfo.Ok;
								});
								return contentUUID;
							}
							return null;
						}
					}
					/// <summary>
					/// True only if some user_property content carrying this UUID belongs to a
					/// main-branch revision.
					/// </summary>
					public override ResultInfo isExistContent(string uuid, out bool exist) {
						var isExist = exist = false;
						var ret = cad.project.try_transaction_rollback(dbc => {
							var responces = dbc.Query<Responce>("SELECT dc.id AS content_id FROM DocumentContent dc " +
							                                    "INNER JOIN DocumentContentUUID dcu ON dcu.id == dc.id " +
							                                    "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
							                                    "WHERE dc.type == ? AND dcu.uuid == ? AND pr.branch_type == ?",
								DocumentContentType.user_property, uuid, ProjectBranchType.main);
							if (responces != null && responces.Count > 0)
								isExist = true;
							return ResultInfo.Ok;
						});
						exist = isExist;
						return ret;
					}
					/// <summary>
					/// Deletes every user_property content entry of this Cad, in whatever revision
					/// it was recorded.
					/// </summary>
					void deleteUserContent(SQLiteConnection dbc) {
						var locations = cad.project.queryDocumentContent(cad.id, DocumentContentType.user_property);
						if (locations == null)
							return;
						foreach (var location in locations) {
							var content = new DocumentContent { id = location.content_id, loc_id = location.loc_id };
							Project.Delete(dbc, content);
						}
					}
					public override ResultInfo DeleteUserContent() {
						return cad.project.try_transaction_commit(dbc => {
							deleteUserContent(dbc);
							return ResultInfo.Ok;
						});
					}
					/// <summary>
					/// The content row is tied to the current project revision. A location is
					/// serialized only for an existing, non-empty file; otherwise the content is
					/// inserted with a null location.
					/// </summary>
					public override ResultInfo InsertUserContent(string content_uuid, string file_name) {
						var content = new DocumentContent {
							document_id = cad.id,
							project_revision_id = cad.project.currentProjectRev.id,
							type = DocumentContentType.user_property
						};
						byte[] content_location = null;
						try {
							var user_props_path = GetUserPropsFullPath(file_name);
							if (File.Exists(user_props_path) && new FileInfo(user_props_path).Length > 0) {
								var vimeds_location = VimedsLocation.CreateEmpty(1);
								vimeds_location.list[0].file_name = GetUserPropsLocalPath(file_name);
								vimeds_location.list[0].cloud_flags = ItemLocation.CloudFlags.mwh_exist;
								content_location = VimedsLocation.SerializeToBytes(vimeds_location);
							}
						}
						catch (Exception ex) {
							Log.Write(ex.ToString());
							return ResultInfo.FromException(ex);
						}
						// Deleting and inserting share one committed transaction, so the old
						// entries are replaced together with the new one.
						return cad.project.try_transaction_commit(dbc => {
							deleteUserContent(dbc);
							Insert(dbc, content, content_uuid, content_location);
							return ResultInfo.Ok;
						});
					}
					/// <summary>
					/// Loads this Cad as of rev, without its hierarchy. Null here makes
					/// RestoreRevision clear the edit props.
					/// </summary>
					public override Project.Props5.DBConnection.Files GetRevision(ProjectRev rev) {
						var cad1 = cad.project.Prj5_GetCadExcludeHierarchy(cad.id, rev);
						if (cad1 != null) return new CadFiles(cad1, icu_init);
						return null;
					}
					public CadFiles(Project.Cad cad, Action<SQLiteConnection> icu_init) { doc = cad; this.icu_init = icu_init;}
				}
				/// <summary>
				/// Counterpart of CadFiles for a CadPart, keyed by part_id and part_uuid and using
				/// the DocumentPartContent tables and CadPartLocation.
				/// </summary>
				private class CadPartFiles : Files {
					CadPart cad_part => doc as CadPart;
					protected override string SubFolder => cad_part.part_uuid;
					public override string PropsFullPath => cad_part.scene_props?.FullLocalPathByIndex(0);
					public override string PropsPathForLog => cad_part.scene_props?.LocalPathByIndex(0);
					public override string UserPropsFullPath => cad_part.scene_user_props?.FullLocalPathByIndex(0);
					public override string UserPropsUUID {
						get {
							var content = cad_part.scene_user_props;
							if (content != null) {
								string contentUUID = null;
								cad_part.project.try_transaction_rollback(dbc => {
									// Read-only lookup as in CadFiles. A failed transaction leaves
									// contentUUID null.
									contentUUID = dbc.Find<DocumentPartContentUUID>(content.content_id).uuid;
									return ResultInfo.Ok;
								});
								return contentUUID;
							}
							return null;
						}
					}
					/// <summary>
					/// Same main-branch UUID check as CadFiles, over the part-content tables.
					/// </summary>
					public override ResultInfo isExistContent(string uuid, out bool exist) {
						var isExist = exist = false;
						var ret = cad_part.project.try_transaction_rollback(dbc => {
							var responces = dbc.Query<Responce>("SELECT dpc.id AS content_id FROM DocumentPartContent dpc " +
							                                    "INNER JOIN DocumentPartContentUUID dpcu ON dpcu.id == dpc.id " +
							                                    "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
							                                    "WHERE dpc.type == ? AND dpcu.uuid == ? AND pr.branch_type == ?",
								DocumentContentType.user_property, uuid, ProjectBranchType.main);
							if (responces != null && responces.Count > 0)
								isExist = true;
							return ResultInfo.Ok;
						});
						exist = isExist;
						return ret;
					}
					void deleteUserContent(SQLiteConnection dbc) {
						var locations = cad_part.project.queryDocumentPartContent(cad_part.part_id, DocumentContentType.user_property);
						if (locations != null) {
							foreach (var location in locations) {
								var content = new DocumentPartContent { id = location.content_id, loc_id = location.loc_id };
								Project.Delete(dbc, content);
							}
						}
					}
					public override ResultInfo DeleteUserContent() {
						return cad_part.project.try_transaction_commit(dbc => {
							deleteUserContent(dbc);
							return ResultInfo.Ok;
						});
					}
					/// <summary>
					/// Location is written only for an existing, non-empty file. The old part
					/// content is replaced in the same transaction as the insert.
					/// </summary>
					public override ResultInfo InsertUserContent(string content_uuid, string file_name) {
						var content = new DocumentPartContent {
							document_part_id = cad_part.part_id,
							project_revision_id = cad_part.project.currentProjectRev.id,
							type = DocumentContentType.user_property
						};
						byte[] content_location = null;
						try {
							var user_props_path = GetUserPropsFullPath(file_name);
							if (File.Exists(user_props_path) && new FileInfo(user_props_path).Length > 0) {
								var vimeds_location = CadPartLocation.CreateEmpty(null, 1);
								vimeds_location.items[0].file_name = GetUserPropsLocalPath(file_name);
								vimeds_location.items[0].cloud_flags = ItemLocation.CloudFlags.mwh_exist;
								content_location = CadPartLocation.SerializeToBytes(vimeds_location);
							}
						}
						catch (Exception ex) {
							Log.Write(ex.ToString());
							return ResultInfo.FromException(ex);
						}
						return cad_part.project.try_transaction_commit(dbc => {
							deleteUserContent(dbc);
							Insert(dbc, content, content_uuid, content_location);
							return ResultInfo.Ok;
						});
					}
					/// <summary>
					/// Null when the part does not exist at rev.
					/// </summary>
					public override Props5.DBConnection.Files GetRevision(ProjectRev rev) {
						var cad_part1 = cad_part.project.Prj5_GetCadPart(cad_part.part_id, rev);
						if (cad_part1 != null) return new CadPartFiles(cad_part1, icu_init);
						return null;
					}
					public CadPartFiles(Project.CadPart cad_part, Action<SQLiteConnection> icu_init) { doc = cad_part; this.icu_init = icu_init;}
				}
				[Table("Log")]
				public partial class DbLinkLog {
					/// <summary>
					/// Rows of the Log table that RestoreRevision empties with DELETE FROM Log when
					/// it reuses an edit database.
					/// </summary>
					[PrimaryKey, AutoIncrement] public long id { get; set; }
					public int op { get; set; }
					public long attrib_id { get; set; }
					/// <summary>
					/// Element ids stored as one byte array rather than one row per id.
					/// </summary>
					public byte[] evvirel_ids { get; set; }
					public long value_long { get; set; }
				}
			}
		}
	}
}
