/*
 * Opens an SQLite props database for a project, tracks per-entity state bit arrays over a stored
 * entity hierarchy, and converts between selected entities and BCF components. openRW and openRO
 * get a shared connection and call New, which runs init or initLite. They then attach the
 * user-content database and, for openRW, the edit database as extra schemas. init sizes every
 * state array to MAX(id)+1 of Hierarhy and prepares the parent, right and path queries and the
 * attribute lookups. The hierarchy methods treat the subtree of id n as the contiguous ids n
 * through rightId(n) and scan set bits from 1 upward, so bit 0 is never visited.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using amazon.lib;
using bcf30;
using SQLite;
using vim;
using File = System.IO.File;
using Ifc;

namespace ralveto
{
	public partial class Project
	{
		public partial class Props5
		{
			public partial class DBConnection : IDisposable
			{
				public void FillBCFComponetsBySelection(ConcurrentDictionary<string, Component> componetsMap)
				{
					// When the IFC attribute type is Guid, the authoring-tool-id attribute is read
					// as the IFC GUID source and no authoring-tool id is filled; with neither
					// attribute present there is nothing to read.
					var quickATID = quickAttribEvvirelATID;
					var quickIFC = quickAttribEvvirelIFC;
					if (ifcEnumAttrib == (int)db.IfcAttrib.Type.Guid)
					{
						quickIFC = quickATID;
						quickATID = null;
					}
					if (quickATID == null && quickIFC == null)
						return;
					try_transaction(_sqlc =>
					{
						var entSet = IsSelectedStates;
						// Only selected entities are visited; an interrupt leaves componetsMap
						// holding whatever was added so far.
						for (var entID = entSet.NextSetBit(1); entID >= 0; entID = entSet.NextSetBit(entID + 1))
						{
							if (IsRequestInterrupt)
								break;
							Component bcfComponent = null;
							// The map key is the authoring-tool id followed by the IFC GUID, so an
							// entity with only one of them is keyed by that one alone.
							var IdInFactory = "";
							if (quickATID != null)
							{
								var str = quickATID.GetString(entID);
								if (!string.IsNullOrEmpty(str))
								{
									bcfComponent = new Component();
									bcfComponent.AuthoringToolId = str;
									IdInFactory = str;
								}
							}
							if (quickIFC != null)
							{
								var str = quickIFC.GetString(entID);
								if (!string.IsNullOrEmpty(str))
								{
									if (bcfComponent == null)
										bcfComponent = new Component();
									// With the SchemaGUID format the stored value is a standard
									// GUID string that is converted to the compressed IFC form;
									// new Guid throws FormatException if the string does not
									// parse.
									if (ifcEnumFormat == (int)db.IfcAttrib.Format.SchemaGUID)
									{
										var guid = new Guid(str);
										str = IfcGuid.ToIfcGuid(guid);
									}
									bcfComponent.IfcGuid = str;
									IdInFactory += str;
								}
							}
							if (bcfComponent != null)
								componetsMap.TryAdd(IdInFactory, bcfComponent);
						}
						return ResultInfo.Ok;
					}, false);
				}
				/// <summary>
				/// Same algorithm as FillBCFComponetsBySelection, producing bcf21.Component values
				/// instead.
				/// </summary>
				public void FillBCF21ComponetsBySelection(ConcurrentDictionary<string, bcf21.Component> componetsMap)
				{
					var quickATID = quickAttribEvvirelATID;
					var quickIFC = quickAttribEvvirelIFC;
					if (ifcEnumAttrib == (int)db.IfcAttrib.Type.Guid)
					{
						quickIFC = quickATID;
						quickATID = null;
					}
					if (quickATID == null && quickIFC == null)
						return;
					try_transaction(_sqlc =>
					{
						var entSet = IsSelectedStates;
						for (var entID = entSet.NextSetBit(1); entID >= 0; entID = entSet.NextSetBit(entID + 1))
						{
							if (IsRequestInterrupt)
								break;
							bcf21.Component bcfComponent = null;
							var IdInFactory = "";
							if (quickATID != null)
							{
								var str = quickATID.GetString(entID);
								if (!string.IsNullOrEmpty(str))
								{
									bcfComponent = new bcf21.Component();
									bcfComponent.AuthoringToolId = str;
									IdInFactory = str;
								}
							}
							if (quickIFC != null)
							{
								var str = quickIFC.GetString(entID);
								if (!string.IsNullOrEmpty(str))
								{
									if (bcfComponent == null)
										bcfComponent = new bcf21.Component();
									if (ifcEnumFormat == (int)db.IfcAttrib.Format.SchemaGUID)
									{
										var guid = new Guid(str);
										str = IfcGuid.ToIfcGuid(guid);
									}
									bcfComponent.IfcGuid = str;
									IdInFactory += str;
								}
							}
							if (bcfComponent != null)
								componetsMap.TryAdd(IdInFactory, bcfComponent);
						}
						return ResultInfo.Ok;
					}, false);
				}

				public List<EntityID> GetEntityIDsByEvvirelID(long evvirelID)
				{
					var ret = new List<EntityID>();
					// Returns null rather than an empty list when no entity matches.
					return GetEntityIDsByEvvirelId(evvirelID, ret) > 0 ? ret : null;
				}
				public bool EntityExists(long evvirelId)
				{
					// If the lookup query was never prepared (no EvvirelId attribute), r is null
					// and the lifted comparison yields false.
					var r = proxyIdByEvvirelId?.With(evvirelId);
					return r?.Count > 0;
				}
				public List<EntityID> GetEntityIDsByAuthoringToolID(string authoringToolID)
				{
					var ret = new List<EntityID>();
					return GetEntityIDsByAuthoringToolID(authoringToolID, ret) > 0 ? ret : null;
				}
				/// <summary>
				/// Replaces the current selection with the entities matching the components and
				/// returns their ids, or null when the input is empty, no lookup attribute exists,
				/// or nothing matched.
				/// </summary>
				public List<EntityID> EntitiesByBCFComponets(Component[] componets)
				{
					if (componets == null || componets.Length == 0)
						return null;
					var proxyATID = proxyIdByATID;
					var proxyIFC = proxyIdByIFC;
					if (ifcEnumAttrib == (int)db.IfcAttrib.Type.Guid)
					{
						proxyIFC = proxyATID;
						proxyATID = null;
					}
					if (proxyATID == null && proxyIFC == null)
						return null;
					List<EntityID> ret = null;
					try_transaction(_sqlc =>
					{
						var entSet = IsSelectedStates;
						// The selection is cleared and its revision bumped, so
						// MakeSelectedStatesInHierarchy sees a changed revision and rebuilds the
						// hierarchy copy.
						entSet.Reset();
						entSet.IncRevision();
						for (int i = 0; i < componets.Length; ++i)
						{
							if (IsRequestInterrupt)
								break;
							var component = componets[i];
							if (component == null)
								continue;
							if (!string.IsNullOrEmpty(component.AuthoringToolId) && proxyATID is not null)
							{
								var list = proxyATID.With(component.AuthoringToolId);
								if (list != null)
									foreach (var av in list)
										entSet.Set(av.entity_id, true);
							}
							if (!string.IsNullOrEmpty(component.IfcGuid) && proxyIFC is not null)
							{
								string ifcGuid = component.IfcGuid;
								// This is the reverse of the fill methods: the compressed IFC GUID
								// is expanded with Guid.ToString to the standard form stored in
								// the database.
								if (ifcEnumFormat == (int)db.IfcAttrib.Format.SchemaGUID)
									ifcGuid = IfcGuid.FromIfcGuid(ifcGuid).ToString();
								var list = proxyIFC.With(ifcGuid);
								if (list != null)
									foreach (var av in list)
										entSet.Set(av.entity_id, true);
							}
						}
						// Ids are collected from the bit array, so they come out ascending and
						// without duplicates even when several components hit the same entity.
						if (entSet.CachedCountSetted > 0)
						{
							ret = new List<EntityID>(entSet.CachedCountSetted);
							for (var entID = entSet.NextSetBit(1); entID >= 0; entID = entSet.NextSetBit(entID + 1))
								ret.Add(new EntityID(entities_factory_id, entID, 0));
						}
						return ResultInfo.Ok;
					}, false);
					return ret;
				}
				public void InitEntitiesFactory(int entities_factory_id, EntityID entityFactoryParent)
				{
					this.entities_factory_id = entities_factory_id;
					this.entities_factory_id_inited = true;
					this.entityFactoryParent = entityFactoryParent;
				}
				public void InitIFCAttribs(int ifcEnumAttrib, int ifcEnumFormat)
				{
					this.ifcEnumAttrib = ifcEnumAttrib;
					this.ifcEnumFormat = ifcEnumFormat;
				}
				void makeInHierarchy(ArrayStates from, ArrayStates to)
				{
					to.Reset();
					try_transaction(_sqlc =>
					{
						// For each set node the whole subtree is set, then the scan resumes at the
						// bound past the subtree, skipping descendants already covered. Example:
						// node 5 with rightId 9 sets 5 through 9 and the next search starts at 10.
						for (int idx = from.NextSetBit(1); idx >= 0; idx = from.NextSetBit(idx))
						{
							var right = rightId(idx) + 1;
							to.Set(idx, right);
							idx = right;
						}
						return ResultInfo.Ok;
					}, false);
				}
				/// <summary>
				/// In-place variant: the node itself is already set, so only its descendants idx+1
				/// through rightId(idx) are added.
				/// </summary>
				public void MakeInHierarchy(ArrayStates states)
				{
					try_transaction(_sqlc =>
					{
						for (int idx = states.NextSetBit(1); idx >= 0; idx = states.NextSetBit(idx))
						{
							var right = rightId(idx) + 1;
							states.Set(idx + 1, right);
							idx = right;
						}
						return ResultInfo.Ok;
					}, false);
				}
				public void MakeSelectedStatesInHierarchy()
				{
					var from = IsSelectedStates;
					var to = IsSelectedStatesInHierarchy;
					// The hierarchy copy is rebuilt only when the selection revision changed since
					// the last build.
					if (to.Revision != from.Revision)
					{
						// With any parent selected, every entity counts as selected, so all bits
						// are set without walking the tree.
						if (IsAnyParentSelected)
							to.Set();
						else
							makeInHierarchy(from, to);
						to.Revision = from.Revision;
					}
				}
				/// <summary>
				/// Unlike the selection variant there is no revision check, so each call rebuilds
				/// the array.
				/// </summary>
				public void MakeHiddenStatesInHierarchy()
				{
					var from = IsHiddenStates;
					var to = IsHiddenStatesInHierarchy;
					makeInHierarchy(from, to);
				}
				public void MakeRequiredStatesInHierarchy()
				{
					var from = IsRequiredStates;
					var to = IsRequiredStatesInHierarchy;
					makeInHierarchy(from, to);
				}
				/// <summary>
				/// Expands each set node to its subtree, then limits the result to visible entities
				/// when that array exists; the isAnyParentSelected branch sets everything and skips
				/// the visibility filter.
				/// </summary>
				public void MakeBelow(ArrayStates states, bool isAnyParentSelected = false)
				{
					if (isAnyParentSelected)
						states.Set();
					else
					{
						try_transaction(_sqlc =>
						{
							for (int idx = states.NextSetBit(1); idx >= 0; idx = states.NextSetBit(idx))
							{
								var right = rightId(idx) + 1;
								states.Set(idx + 1, right);
								idx = right;
							}
							if (IsVisibleStates != null)
								states.AND(IsVisibleStates);
							return ResultInfo.Ok;
						}, false);
					}
				}
				/// <summary>
				/// Clears every descendant of a set node, leaving only the top-most set nodes; with
				/// a selected parent everything is cleared.
				/// </summary>
				public void MakePruneBelow(ArrayStates states, bool isAnyParentSelected)
				{
					if (isAnyParentSelected)
						states.Reset();
					else
					{
						try_transaction(_sqlc =>
						{
							for (int i = states.NextSetBit(1); i >= 0; i = states.NextSetBit(i))
							{
								var right = rightId(i) + 1;
								states.Clear(i + 1, right);
								i = right;
							}
							return ResultInfo.Ok;
						}, false);
					}
				}
				/// <summary>
				/// Scans set bits from the highest id downward and marks a parent once all its
				/// descendants are set, climbing further from that parent so whole chains collapse
				/// upward.
				/// </summary>
				public void MakeRaise(ArrayStates states)
				{
					try_transaction(_sqlc =>
					{
						for (int i = states.PreviousSetBit(states.Count); i > 0;)
						{
							var parent = parentId(i);
							// The check is made only at the first child, the id right after its
							// parent, so each parent is tested once. Example: parent 4 with
							// rightId 6 and bits 5 and 6 set: at 6 the gap is 2, so the scan moves
							// to 5, where all of 5 through 6 are set and 4 gets marked.
							if (parent > 0 && i - parent == 1)
							{
								var right = rightId(parent);
								if (states.AllAreSet(parent + 1, right + 1))
								{
									states.Set(parent, true);
									i = parent;
									continue;
								}
								else
									i = states.PreviousSetBit(i - 1);
							}
							else
								i = states.PreviousSetBit(i - 1);
						}
						return ResultInfo.Ok;
					}, false);
				}
				public void MakeRaiseFirstObject(ArrayStates states)
				{
					try_transaction(_sqlc =>
					{
						// Climbs from each set node to its parent while no bit from the parent up
						// to the node is set and the parent is a Geometry, Composite, Group or
						// Insert node, marking it and continuing from there.
						for (var i = states.PreviousSetBit(states.Count); i > 0;)
						{
							var parent = parentId(i);
							if (parent > 0 && !states.IsAnySet(parent, i))
							{
								// Without a node-type attribute the type is null, so no parent is
								// ever raised.
								var type = (db.HierarchyNodeType?)quickAttribItemNodeType?.GetLong(parent);
								if (type == db.HierarchyNodeType.Geometry ||
									type == db.HierarchyNodeType.Composite ||
									type == db.HierarchyNodeType.Group ||
									type == db.HierarchyNodeType.Insert)
								{
									states.Set(parent, true);
									i = parent;
									continue;
								}
								else
									i = states.PreviousSetBit(i - 1);
							}
							else
								i = states.PreviousSetBit(i - 1);
						}
						return ResultInfo.Ok;
					}, false);
				}
				db.Attrib getAttrib(db.Attrib arg_attrib)
				{
					// Returns the first matching attribute, or null when the search finds none.
					var atribs = Search.getAttribs(this, arg_attrib, 0);
					if (atribs != null && atribs.Count > 0)
						return atribs[0];
					return null;
				}
				public List<int> GetAllObjectsEntityId(EntityID entity)
				{
					// An entity from a different factory yields null, not an empty list.
					if (this.entities_factory_id != entity.FactoryId)
						return null;
					var lst = new List<int>();
					try_transaction(_sqlc =>
					{
						// Rows for the entity and all its descendants are read because the subtree
						// spans ids IdInFactory through rightId.
						var entityRightId = rightId(entity.IdInFactory);
						sqlc.ExecuteCustom((object)null, delegate (object user_data, IntPtr statementHandle)
						{
							while (SQLite3.Step(statementHandle) == SQLite3.Result.Row)
							{
								var idx = SQLite3.ColumnInt(statementHandle, 0);
								var num = SQLite3.ColumnInt(statementHandle, 1);
								// Each row describes a run of object indices. Example: object_idx
								// 10 with object_count 3 adds 10, 11 and 12; indices outside
								// objectToEntityMap are skipped.
								for (int i = 0; i < num; ++i)
								{
									var n = idx++;
									if (n >= 0 && n < objectToEntityMap.Length)
										lst.Add(n);
								}
							}
						}, string.Format("SELECT object_idx, object_count FROM EntityObject WHERE entity_id >= {0} AND entity_id <= {1}", entity.IdInFactory, entityRightId));
						return ResultInfo.Ok;
					}, false);
					return lst;
				}
				bool entities_factory_id_inited = false;
				public EntityID entityFactoryParent = EntityID.Empty;

				ResultInfo initLite(SharedSqlConnectionPool.SharedSqlc sharedSqlc)
				{
					// initLite only records the shared connection and reads max_table_num; it
					// builds none of the state arrays or queries that init creates.
					_sharedSqlc = sharedSqlc?.CopyReference();
					return try_transaction(sqlc =>
					{
						max_table_num = sqlc.ExecuteScalar<int>("SELECT MAX(table_num) FROM Attrib");
						return ResultInfo.Ok;
					}, false);
				}
				ResultInfo init(SharedSqlConnectionPool.SharedSqlc sharedSqlc)
				{
					_sharedSqlc = sharedSqlc?.CopyReference();
					return try_transaction(sqlc =>
					{
						// Ids index the arrays directly, so the count is the largest id plus one
						// and slot 0 goes unused.
						var entities_count = sqlc.ExecuteScalar<int>("SELECT MAX(id) FROM Hierarhy") + 1;
						poolArrayStates = new PoolArrayStates(entities_count);
						proxyHierarhyRight = sqlc.QueryWith<db.Hierarhy>("SELECT right FROM Hierarhy WHERE id == ?", true);
						proxyHierarhyParent = sqlc.QueryWith<db.Hierarhy>("SELECT parent FROM Hierarhy WHERE id == ?", true);
						// Recursive query that walks parent links from the given id up to, but not
						// including, parent 0, capped at 10000 rows.
						proxyHierarhyPath = sqlc.QueryWith<db.Hierarhy>("WITH RECURSIVE   Path(n) AS(     VALUES(?)     UNION ALL     SELECT parent FROM Hierarhy, Path WHERE id = Path.n AND parent != 0 LIMIT 10000   ) SELECT n FROM Path ORDER BY n", true);
						quickAttribEvvirelName = getQuickAttrib(getAttrib(db.EntityAttributes.EvvirelNameAttrib));
						quickAttribItemNodeType = getQuickAttrib(getAttrib(db.EntityAttributes.EvvirelNodeTypeAttrib));
						quickAttribItemEvvirelId = getQuickAttrib(getAttrib(db.EntityAttributes.EvvirelIdAttrib));
						// Each lookup query is prepared only when its attribute exists; the null
						// checks elsewhere depend on this.
						if (quickAttribItemEvvirelId != null)
						{
							proxyIdByEvvirelId = sqlc.QueryWith<db.EntityAttribValue>(makeRequestIdByValueId(quickAttribItemEvvirelId.attrib), true);
							evvirelIdTableName = entityAttribValueTableName(quickAttribItemEvvirelId.attrib, out var _);
						}
						quickAttribEvvirelATID = getQuickAttrib(getAttrib(db.EntityAttributes.EvvirelAuthoringToolIdAttrib));
						if (quickAttribEvvirelATID != null)
							proxyIdByATID = sqlc.QueryWith<db.EntityAttribValue>(makeRequestIdByValue(quickAttribEvvirelATID.attrib), true);
						quickAttribEvvirelIFC = getQuickAttrib(getAttrib(db.EntityAttributes.EvvirelIfcGuidAttrib));
						if (quickAttribEvvirelIFC != null)
							proxyIdByIFC = sqlc.QueryWith<db.EntityAttribValue>(makeRequestIdByValue(quickAttribEvvirelIFC.attrib), true);
						IsSelectedStates = new ArrayStates(entities_count);
						IsSelectedStatesInHierarchy = new ArrayStates(entities_count);
						IsPostSelectedStates = new ArrayStates(entities_count);
						IsHiddenStates = new ArrayStates(entities_count);
						IsHiddenStatesInHierarchy = new ArrayStates(entities_count);
						IsRequiredStates = new ArrayStates(entities_count);
						IsRequiredStatesInHierarchy = new ArrayStates(entities_count);
						int objectMapLength = 0;
						try
						{
							// Any exception here leaves the object map empty rather than failing
							// initialization.
							objectMapLength = sqlc.ExecuteScalar<int>("SELECT MAX(object_idx + object_count) FROM EntityObject");
						}
						catch { }
						objectToEntityMap = new int[objectMapLength];
						foreach (var eo in sqlc.Table<db.EntityObject>())
						{
							// Rows whose entity id or object run fall outside the allocated ranges
							// are ignored instead of throwing. Example: entity 7 with object_idx
							// 20 and count 2 writes 7 into slots 20 and 21.
							if (eo.entity_id > 0 && eo.entity_id < entities_count &&
								eo.object_idx >= 0 && eo.object_idx < objectMapLength &&
								eo.object_count > 0 && eo.object_idx + eo.object_count <= objectMapLength)
							{
								for (int i = 0; i < eo.object_count; ++i)
									objectToEntityMap[eo.object_idx + i] = eo.entity_id;
							}
						}
						SearchContext = new Search.Context();
						// Search results are written straight into the selection array.
						SearchContext.result = IsSelectedStates;
						max_table_num = sqlc.ExecuteScalar<int>("SELECT MAX(table_num) FROM Attrib");
						return ResultInfo.Ok;
					}, false);
				}
				static ResultInfo New(SharedSqlConnectionPool.SharedSqlc sqlc, bool lite, out DBConnection dbc)
				{
					dbc = new DBConnection();
					var r = lite ? dbc.initLite(sqlc) : dbc.init(sqlc);
					if (r.IsOk) return r;
					// On a failed init the partly built connection is disposed and the out value
					// is null, so callers only ever see a working instance.
					dbc.Dispose();
					dbc = null;
					return r;
				}
				public static ResultInfo NewLiteNoPool(SQLiteConnection sqlc, out DBConnection dbc) => New(new SharedSqlConnectionPool.SharedSqlc(sqlc), true, out dbc);
				static ResultInfo NewLite(SharedSqlConnectionPool.SharedSqlc sqlc, out DBConnection dbc) => New(sqlc, true, out dbc);
				DBConnection() { }
				Dictionary<long, QuickAttrib> quickAttribCache = new Dictionary<long, QuickAttrib>();
				void SetFlag(bool set, SharedSqlConnectionPool.SharedSqlc.Flags flag)
				{
					// Adds or removes the single flag bit while leaving the others intact.
					if (set)
						_initFlags = _initFlags | flag;
					else
						_initFlags = _initFlags & ~flag;
				}
				bool isExistEdit
				{
					// When a shared connection exists the flag is kept on it, so every holder of
					// that shared object sees the same value; otherwise the local flags are used.
					get => _sharedSqlc?.isExistEdit ?? _initFlags.HasFlag(SharedSqlConnectionPool.SharedSqlc.Flags.ExistEdit);
					set
					{
						if (_sharedSqlc is not null)
							_sharedSqlc.isExistEdit = value;
						else
							SetFlag(value, SharedSqlConnectionPool.SharedSqlc.Flags.ExistEdit);
					}
				}
				bool isExistUserContent
				{
					get => _sharedSqlc?.isExistUserContent ?? _initFlags.HasFlag(SharedSqlConnectionPool.SharedSqlc.Flags.ExistUserContent);
					set
					{
						if (_sharedSqlc is not null)
							_sharedSqlc.isExistUserContent = value;
						else
							SetFlag(value, SharedSqlConnectionPool.SharedSqlc.Flags.ExistUserContent);
					}
				}
				bool isUserOnly
				{
					get => _sharedSqlc?.isUserOnly ?? _initFlags.HasFlag(SharedSqlConnectionPool.SharedSqlc.Flags.UserOnly);
					set
					{
						if (_sharedSqlc is not null)
							_sharedSqlc.isUserOnly = value;
						else
							SetFlag(value, SharedSqlConnectionPool.SharedSqlc.Flags.UserOnly);
					}
				}
				public bool useFullTableEntityAttribValue = false;
				bool isExistUserProps
				{
					get => isExistEdit || isExistUserContent;
				}
				/// <summary>
				/// Schema prefix for edit tables: null when no edit database is attached, empty
				/// when isUserOnly is set, otherwise the edit schema name followed by a dot.
				/// </summary>
				string editShemeName
				{
					get
					{
						if (isExistEdit)
						{
							if (isUserOnly)
								return "";
							return Scheme.edit + ".";
						}
						return null;
					}
				}
				string userContentShemeName
				{
					get
					{
						if (isExistUserContent)
							return Scheme.content + ".";
						return null;
					}
				}
				internal static void SetCacheDB(SQLiteConnection sqlc, string shema = null)
				{
					// PC builds keep SQLite's default cache size; runtimes not listed below are
					// also left unchanged.
					if (HostApp.runtime == HostApp.Runtime.PC)
						return;
					string pragma = string.IsNullOrEmpty(shema) ?
						"PRAGMA cache_size=" :
						$"PRAGMA {shema}.cache_size=";
					switch (HostApp.runtime)
					{
						case HostApp.Runtime.Unity:
						case HostApp.Runtime.Mac:
						case HostApp.Runtime.Linux:
							// A negative cache_size is a size in KiB, here about 1000 KiB; the
							// mobile case sets a single page.
							sqlc.Execute($"{pragma}-1000");
							break;
						case HostApp.Runtime.IPad:
						case HostApp.Runtime.Android:
						case HostApp.Runtime.iPhone:
						case HostApp.Runtime.AndroidPhone:
							sqlc.Execute($"{pragma}1");
							break;
					}
				}
				ResultInfo createEditProps()
				{
					var fullPath = files.EditFullPath;
					try
					{
						Log.Write("Create edit props DB: " + files.editLocalPath);
						// Any existing edit file is deleted, so the edit database always starts
						// empty with freshly created tables before being attached as the edit
						// schema.
						if (File.Exists(fullPath))
							File.Delete(fullPath);
						Utils.EnsureDirectory(fullPath);
						using (var local = new SQLiteConnection(fullPath, true))
							InitEditTable(local);
						var r = sqlc.Execute("ATTACH DATABASE ? AS edit", fullPath);
						SetCacheDB(sqlc, Scheme.edit.ToString());
						isExistEdit = true;
						return ResultInfo.Ok;
					}
					catch (Exception e)
					{
						Log.Write($"attach edit db: {fullPath}, ex: {e}");
						return new ResultInfo(Result.UnexpectedError, e.Message, e);
					}
				}
				public static void InitEditTable(SQLiteConnection sqlc)
				{
					UserProperties.InitDB(sqlc);
					sqlc.CreateTable<DBConnection.DbLinkLog>(CreateFlags.None);
					sqlc.CreateTable<DBConnection.DbStorageProp>(CreateFlags.None);
				}
				static ResultInfo AttachPropsDB(ref DBConnection dbc, Scheme scheme, string fullPath, string localPathForLog)
				{
					// An empty path or a missing file is not an error; the call then attaches
					// nothing and returns Ok.
					if (string.IsNullOrEmpty(fullPath))
						return ResultInfo.Ok;
					if (localPathForLog == null)
						localPathForLog = fullPath;
					var propKind = scheme == Scheme.edit ? "edit" : "user";
					try
					{
						if (File.Exists(fullPath))
						{
							if (scheme == Scheme.edit)
							{
								// A database already attached under the same role is left alone,
								// since attaching it again would fail.
								if (dbc.isExistEdit)
								{
									Log.Write($"edit prop db '{localPathForLog}' already attached");
									return ResultInfo.Ok;
								}
							}
							else if (scheme == Scheme.content)
							{
								if (dbc.isExistUserContent)
								{
									Log.Write($"user prop db '{localPathForLog}' already attached");
									return ResultInfo.Ok;
								}
							}
							Log.Write($"attach {propKind} props DB: '{localPathForLog}'");
							var sch = scheme.ToString();
							dbc.sqlc.Execute("ATTACH DATABASE ? AS " + sch, fullPath);
							SetCacheDB(dbc.sqlc, sch);
							if (scheme == Scheme.edit)
								dbc.isExistEdit = true;
							else if (scheme == Scheme.content)
								dbc.isExistUserContent = true;
						}
					}
					catch (Exception e)
					{
						Log.Write($"attach {propKind} db: {fullPath}, ex: {e}");
						// On failure the caller's connection is disposed and nulled through the
						// ref parameter.
						dbc.Dispose();
						dbc = null;
						return ResultInfo.FromException(e);
					}
					return ResultInfo.Ok;
				}
				static ResultInfo openRW(Files files, bool lite, out DBConnection dbc)
				{
					dbc = null;
					var fullPath = files.PropsFullPath;
					// Without a props file there is nothing to open, and NoScenes is returned.
					if (!File.Exists(fullPath))
						return new ResultInfo(Result.NoScenes, "No database file for scenes found.", null);
					SharedSqlConnectionPool.SharedSqlc sqlc = null;
					try
					{
						Log.Write("Open props DB: '" + files.PropsPathForLog + "'");
						sqlc = files.doc.project.GetOrCreateSharedSqlc(fullPath);
						files.icu_init?.Invoke(sqlc.sqlc);
						SetCacheDB(sqlc.sqlc);
					}
					catch (Exception e)
					{
						// If setup of a newly obtained shared connection fails, it is released
						// unless something else still references it.
						sqlc?.ReleaseNonReferenced();
						Log.Write($"db: '{fullPath}', ex: '{e}'");
						return ResultInfo.FromException(e);
					}
					var r = New(sqlc, lite, out dbc);
					if (!r.IsOk)
						return r;
					// The user-content database is attached before the edit database; on either
					// failure dbc is already null.
					r = AttachPropsDB(ref dbc, Scheme.content, files.UserPropsFullPath, files.UserPropsFullPath);
					if (!r.IsOk)
						return r;
					r = AttachPropsDB(ref dbc, Scheme.edit, files.EditFullPath, files.editLocalPath);
					if (!r.IsOk)
						return r;
					// project and files are assigned before Update or fillUserAttribSheme runs.
					dbc.project = files.doc.project;
					dbc.files = files;
					// Viewer branches run Update(false); other branches only fill the user
					// attribute schema inside a transaction.
					if (dbc.project.currentProjectRev.branch_type == db.ProjectBranchType.viewer)
					{
						r = dbc.Update(false);
					}
					else
					{
						var _dbc0 = dbc;
						r = dbc.try_transaction(_sqlc => { _dbc0.fillUserAttribSheme(_sqlc, true); return ResultInfo.Ok; }, false);
					}
					if (!r.IsOk)
					{
						dbc.Dispose();
						dbc = null;
					}
					return r;
				}
				/// <summary>
				/// Read-only open: it does not check that the file exists, always uses the full
				/// init, and attaches no edit database.
				/// </summary>
				static ResultInfo openRO(Files files, out DBConnection dbc)
				{
					DBConnection dbc_;
					dbc = null;
					var fullPath = files.PropsFullPath;
					SharedSqlConnectionPool.SharedSqlc sqlc = null;
					try
					{
						Log.Write("Open props DB: " + fullPath);
							sqlc = files.doc.project.GetOrCreateSharedSqlc(fullPath);
							files.icu_init?.Invoke(sqlc.sqlc);
							SetCacheDB(sqlc.sqlc);
					}
					catch (Exception e)
					{
						sqlc?.ReleaseNonReferenced();
						Log.Write($"db: {fullPath}, ex: {e}");
						return ResultInfo.FromException(e);
					}
					var r = New(sqlc, false, out dbc);
					if (!r.IsOk)
						return r;
					r = AttachPropsDB(ref dbc, Scheme.content, files.UserPropsFullPath, files.UserPropsFullPath);
					if (!r.IsOk)
						return r;
					dbc_ = dbc;
					r = dbc.try_transaction(sqlc_ =>
					{
						dbc_.fillUserAttribSheme(sqlc_, true);
						return ResultInfo.Ok;
					}, false);
					if (!r.IsOk)
					{
						dbc.Dispose();
						dbc = null;
					}
					else
					{
						// project and files are assigned only after the schema fill succeeds,
						// unlike openRW.
						dbc.project = files.doc.project;
						dbc.files = files;
					}
					return r;
				}
			}
		}
	}
}
