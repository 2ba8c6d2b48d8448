/*
 * Answers hierarchy, selection, visibility and lookup queries for the entities stored in one
 * SQLite connection, taking each EntityID whose FactoryId matches entities_factory_id and
 * rejecting the rest with an empty, false, zero or Unknown result. The tree lives in the Hierarhy
 * table as rows with parent and right, where an entity's descendants occupy the ids after it up to
 * its right id, so subtree tests become range checks on bitsets indexed by the in-factory id.
 * Selection, hidden and required flags are kept in those bitsets, each with an in-hierarchy
 * companion that is either set wholesale or rebuilt. Database work goes through try_transaction,
 * or through a lock on sqlc around prepared statements held by proxy mappers. The lowercase
 * helpers such as rightId expect the caller to already hold that context.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SQLite;
using amazon.lib;

using ralveto.db;

namespace ralveto
{
 public partial class Project : IDisposable
 {
    public partial class Props5
    {
        public partial class DBConnection: IEntitiesFactory, IDisposable
        {
            /// <summary>
            /// Narrows each entry of common to values shared by every listed entity. A value
            /// survives only if the first entity holds it with the same Hash and a COUNT over the
            /// other entities' value rows equals nEntities. Otherwise its Value is set to null.
            /// iFirstEntity and ientities are in-factory ids, and ientities should not repeat the
            /// first entity.
            /// </summary>
            internal unsafe void AndCommonAttribValues(AttribValue[] common, int iFirstEntity, int [] ientities)
            {
                // A null ientities gives nEntities = 0. The SQL below then builds carray with
                // length 0, but those queries are skipped because evvirelIds or ientities is
                // null.
                var nEntities = ientities?.Length ?? 0;

                // The whole check runs inside one try_transaction, so the per-attribute COUNT
                // queries and the GetValue reads see the same database state.
                try_transaction((_sqlc) =>
                {
                    // Checks first whether any non-null value belongs to a UserAttrib. Evvirel
                    // ids are looked up once per entity only if one does, not once per attribute.
                    var nCommons = common.Length;
                    bool isHasUserAttrib = false;
                    for (int i = 0; i < nCommons; i++)
                    {
                        if (common[i].Value is not null && common[i].Attrib is UserAttrib)
                        {
                            isHasUserAttrib = true;
                            break;
                        }
                    }
                    // These stay 0L and null when no user attribute has a value, so the evvirel
                    // lookups are never made in that case.
                    long evvirelIdParent = 0L;
                    long[] evvirelIds = null;
                    if (isHasUserAttrib)
                    {
                        // An entity without a evvirel id maps to 0L. A 0 for the first entity
                        // nulls every user-attribute value below.
                        evvirelIdParent = GetEvvirelIdByEntityId(new EntityID(entities_factory_id, iFirstEntity, 0));
                        if (ientities is not null)
                        {
                            evvirelIds = new long[ientities.Length];
                            for (int i = 0; i < ientities.Length; i++)
                                evvirelIds[i] = GetEvvirelIdByEntityId(new EntityID(entities_factory_id, ientities[i], 0));
                        }
                    }
                    // Entries whose Value is already null are skipped and left as they are. A
                    // break on IsRequestInterrupt leaves every later entry unchecked, with its
                    // value from the first entity still in place.
                    for (int iCommon = 0; iCommon < nCommons; iCommon++)
                    {
                        if (IsRequestInterrupt) break;

                        var attribValue = common[iCommon];
                        var value = attribValue.Value;
                        if (value is null) continue;

                        if (IsRequestInterrupt) break;

                        // User attributes are stored per evvirel id rather than per entity id, so
                        // this branch compares by evvirelIdParent and evvirelIds instead of the
                        // entity ids.
                        if (attribValue.Attrib is UserAttrib ua)
                        {
                            // User attributes need the user-props tables and a parent evvirel id.
                            // If either is missing the value cannot be confirmed and is dropped.
                            if (!isExistUserProps
                                || getTableName(ua, out var uaTableName, out var uaTableNameIndex) is false
                                || evvirelIdParent == 0L)
                            {
                                attribValue.Value = null;
                                continue;
                            }

                            // Reads the first entity's stored value and its value_id. The value_id
                            // becomes the key matched in the COUNT query, and the Hash comparison
                            // rejects a value that differs from the one being tested.
                            var valueParent = GetValue(evvirelIdParent, ua, out var valueId);
                            if (valueParent is null || valueParent.Hash != value.Hash)
                            {
                                attribValue.Value = null;
                                continue;
                            }
                            // With no other entities, matching the first entity is enough, and the
                            // value is kept.
                            if (evvirelIds is null) continue;
                            // User-attribute rows are keyed by evvirel_id (64-bit), hence the
                            // 'int64' carray type. The IN test treats the array as a set, so a
                            // repeated id counts once and makes cnt differ from nEntities, which
                            // drops the value.
                            var sql = $"SELECT COUNT(*) FROM {uaTableName} AS rv WHERE rv.evvirel_id IN carray($ptr,{nEntities},'int64') AND rv.value_id == {valueId}";
                            // ExecuteCustom hands over the prepared statement so the array pointer
                            // can be bound directly as a carray argument. This cannot go through
                            // an ordinary parameter list.
                            sqlc.ExecuteCustom(null, (user_data, statementHandle) =>
                            {
                                unsafe
                                {
                                    // The array is pinned only for the duration of the bind and
                                    // the Step. The pointer is valid inside this block alone, so
                                    // the Step must stay here.
                                    fixed (long* ptr = evvirelIds)
                                    {
                                        var r = SQLite3.BindPointer(statementHandle, 1, ptr,
                                            SQLite3.CARRAY, IntPtr.Zero);
                                        var r2 = SQLite3.Step(statementHandle);
                                        // COUNT(*) always yields one row. The check on Row only
                                        // skips the comparison if the step fails, and then the
                                        // value is kept.
                                        if (r2 == SQLite3.Result.Row)
                                        {
                                            var cnt = SQLite3.ColumnInt(statementHandle, 0);
                                            if( cnt != nEntities)
                                                attribValue.Value = null;
                                        }
                                    }
                                }
                            }, sql);
                        }
                        else
                        {
                            // Resolves the attribute against this connection, and the first match
                            // is used. If it cannot be resolved here, the value cannot be compared
                            // and is dropped.
                            var attribs = Props5.Search.getAttribs(this, attribValue.Attrib, 0, true);
                            if (attribs is null || attribs.Count == 0)
                            {
                                attribValue.Value = null;
                                continue;
                            }
                            var attrib = attribs[0];
                            // Here the entity id itself keys the value, unlike the user-attribute
                            // branch, which uses the evvirel id.
                            var valueParent = GetValue(iFirstEntity, attrib, out var valueId);
                            if (valueParent is null || valueParent.Hash != value.Hash)
                            {
                                attribValue.Value = null;
                                continue;
                            }

                            // With no other entities, matching the first entity is enough, and the
                            // value is kept.
                            if (ientities is null) continue;
                            
                            // islarge picks the query form. The non-large table is also filtered
                            // by attrib_id, while the large one is queried without that filter.
                            // Both force the index returned in tableNameIndex.
                            var entityAttribValue = entityAttribValueTableName(attrib, out var islarge, out var tableName, out var tableNameIndex);
                            string sql = null;
                            if (islarge)                            
                                sql = $"SELECT COUNT(*) FROM {entityAttribValue} AS eav INDEXED BY {tableNameIndex} WHERE eav.entity_id IN carray($ptr,{nEntities}) AND eav.value_id == {valueId}";
                            else
                                sql = $"SELECT COUNT(*) FROM {entityAttribValue} AS eav INDEXED BY {tableNameIndex} WHERE eav.entity_id IN carray($ptr,{nEntities}) AND eav.value_id == {valueId} AND eav.attrib_id == {attrib.id}";

                            sqlc.ExecuteCustom(null, (user_data, statementHandle) =>
                            {
                                unsafe
                                {
                                    // ientities is an int[], which matches carray's default
                                    // element type when no type argument is given. That is why
                                    // this query omits 'int64'. Example: ientities = [5, 9, 12]
                                    // with only 5 and 12 holding the value gives cnt 2, which is
                                    // not 3, so the value is dropped.
                                    fixed (int* ptr = ientities)
                                    {
                                        var r = SQLite3.BindPointer(statementHandle, 1, ptr,
                                            SQLite3.CARRAY, IntPtr.Zero);
                                        var r2 = SQLite3.Step(statementHandle);
                                        if (r2 == SQLite3.Result.Row)
                                        {
                                            var cnt = SQLite3.ColumnInt(statementHandle, 0);
                                            if (cnt != nEntities)
                                                attribValue.Value = null;
                                        }
                                    }
                                }
                            }, sql);
                        }
                    }
                    // Always reports Ok. Dropped values are reported only through the null Value
                    // entries.
                    return ResultInfo.Ok;
                },false);
            }

            /// <summary>
            /// Returns null when nothing is selected. Otherwise it returns the first selected
            /// entity's attribute values, narrowed to those shared by all selected entities when
            /// more than one is selected.
            /// </summary>
            public AttribValue[] GetCommonAttribValuesForSelected()
            {
                var count = IsSelectedStates.CachedCountSetted;
                if (count == 0) return null;
                // The scan starts at bit 1, so bit 0 is never treated as a selectable entity.
                var firstIndex = IsSelectedStates.NextSetBit(1);
                var common = GetAttribValues(firstIndex).ToArray();

                // A single selection needs no narrowing. An interrupt requested before narrowing
                // returns the first entity's values unchecked.
                if (!IsRequestInterrupt && count > 1) 
                    AndCommonAttribValuesForSelected(common);

                return common;
            }
            /// <summary>
            /// Splits the current selection into its lowest set bit and the remaining set bits,
            /// then passes them to AndCommonAttribValues.
            /// </summary>
            public void AndCommonAttribValuesForSelected(AttribValue[] common)
            {
                var count = IsSelectedStates.CachedCountSetted;
                if (count == 0) return;
                var firstIndex = -1;
                int[] others = null;
                // The first selected entity is not stored in others, so the array gets one slot
                // fewer. For example, selected {2, 5, 9} gives count 2, firstIndex 2 and others
                // [5, 9]. With one selection, others stays null.
                count--;
                if (count > 0) others = new int [count];
                var j = 0;
                for (int i = IsSelectedStates.NextSetBit(1); i >= 0; i = IsSelectedStates.NextSetBit(i + 1))
                {
                    if (firstIndex == -1)
                        firstIndex = i;
                    else
                        others[j++] = i;
                }
                AndCommonAttribValues(common, firstIndex, others);
            }

            /// <summary>
            /// Returns the parent id from the prepared parent statement, or 0 when no row comes
            /// back. It takes no lock, so callers must hold sqlc or run inside try_transaction.
            /// </summary>
            int parentId(int entity_id)
            {
                var mapper = proxyHierarhyParent.StatementMapping;
                var result = 0;
                try
                {
                    var statementHandle = mapper.StatementHandle;
                    SQLite3.BindInt(statementHandle, 1, entity_id);
                    var r = SQLite3.Step(statementHandle);
                    if (r == SQLite3.Result.Row)
                        // rowid идентификатор
                        result = SQLite3.ColumnInt(statementHandle, 0);
                }
                finally
                {
                    // Finished runs on both normal and exceptional exit, so the shared statement
                    // is handed back to its mapper after every use.
                    mapper.Finished();
                }
                return result;
            }

            /// <summary>
            /// Public entry that holds the sqlc lock around the shared prepared statement, so
            /// concurrent callers do not interleave bind and step on it.
            /// </summary>
            public int ParentId(int entity_id)
            {
                lock (sqlc) 
                {
                    return parentId(entity_id);
                }
            }

            /// <summary>
            /// Returns the right id, the last id inside the entity's subtree, or 0 when no row
            /// comes back. A result of id or lower means the entity has no descendants, and the
            /// callers below rely on this. It takes no lock.
            /// </summary>
            int rightId(int entity_id)
            {
                var mapper = proxyHierarhyRight.StatementMapping;
                var result = 0;
                try
                {
                    var statementHandle = mapper.StatementHandle;
                    SQLite3.BindInt(statementHandle, 1, entity_id);
                    var r = SQLite3.Step(statementHandle);
                    if (r == SQLite3.Result.Row) 
                        result = SQLite3.ColumnInt(statementHandle, 0);
                }
                finally
                {
                    mapper.Finished();
                }
                return result;
            }
            /// <summary>
            /// Locked wrapper for use outside a transaction. The methods inside try_transaction
            /// call rightId directly.
            /// </summary>
            public int RightId(int entity_id)
            {
                lock (sqlc)
                {
                    return rightId(entity_id);
                }
            }
            /// адрес объекта в списке фабрик
            public int EntitiesFactoryId { get => entities_factory_id;  }

            public bool EntitiesFactoryIdInited { get => entities_factory_id_inited; }

            /// <summary>
            /// Reads the name through the quick-attribute cache under the sqlc lock. When that
            /// cache is absent or returns null, the result is an empty string.
            /// </summary>
            public string EntityEvvirelName(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId) return string.Empty;
                lock (sqlc)
                {
                    return quickAttribEvvirelName?.GetString(entity.IdInFactory) ?? string.Empty;
                }
            }
            public string EntityATID(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId) return string.Empty;
                lock (sqlc)
                {
                    return quickAttribEvvirelATID?.GetString(entity.IdInFactory) ?? string.Empty;
                }
            }
            /// <summary>
            /// <para1> Если дочерние объекты имеют одинаковые EvvirelName, то возвращает true.</para1>
            /// <para2> Если дочерние объекты имеют различные EvvirelName, то возвращает false.</para2>
            /// <para3> Если name не пустая строка, то дочерние объекты имеют одинаковые 
            /// имена которая содержится в name, 
            /// иначе имена различаются или пусты. </para3>
            /// </summary>
            public bool EntityChildrenEvvirelNameTheSame(EntityID entity, out string name)
            {
                // name is assigned first so every early return leaves it defined.
                name = string.Empty;
                if (entities_factory_id != entity.FactoryId) return false;

                var result = false;
                string out_name = string.Empty;

                try_transaction((_sqlc) =>
                {
                    // The while (true) only serves as a block that can be left with break. Every
                    // path ends after one pass.
                    while (true)
                    {
                        // A leaf has no children to compare, so the result stays false.
                        if (rightId(entity.IdInFactory) <= entity.IdInFactory) break;
                        
                        // items_count is the number of direct children. The first child found
                        // supplies the reference name and its value_id.
                        var items_count = sqlc.ExecuteScalar<int>($"SELECT COUNT(*) FROM Hierarhy WHERE parent == {entity.IdInFactory}");
                        var item = sqlc.Table<Hierarhy>().Where(row => row.parent == entity.IdInFactory).FirstOrDefault();
                        if (item is null) break;
                        if (quickAttribEvvirelName is not null)
                        {
                            out_name = quickAttribEvvirelName.GetString(item.id, out var value_id);
                            var entityAttribValue = entityAttribValueTableName(quickAttribEvvirelName.attrib, out var islarge);
                            string sql_name_count = null;
                            // When the first child has no name, any child with a nonzero value_id
                            // means the names differ. In both cases the result stays false,
                            // including when every child is unnamed.
                            if (string.IsNullOrEmpty(out_name))
                            {
                                if (islarge)
                                    sql_name_count = $"SELECT COUNT(*) FROM Hierarhy h INNER JOIN {entityAttribValue} eav ON h.id == eav.entity_id WHERE h.parent == {entity.IdInFactory} AND eav.value_id != 0";
                                else
                                    sql_name_count = $"SELECT COUNT(*) FROM Hierarhy h INNER JOIN {entityAttribValue} eav ON h.id == eav.entity_id WHERE h.parent == {entity.IdInFactory} AND eav.value_id != 0 AND eav.attrib_id == {quickAttribEvvirelName.attrib.id}";

                                var name_count = sqlc.ExecuteScalar<int>(sql_name_count);
                                if (name_count > 0) return ResultInfo.Ok;
                            }
                            else
                            {
                                if (islarge)
                                    sql_name_count = $"SELECT COUNT(*) FROM Hierarhy h INNER JOIN {entityAttribValue} eav ON h.id == eav.entity_id WHERE h.parent == {entity.IdInFactory} AND eav.value_id == {value_id}";
                                else
                                    sql_name_count = $"SELECT COUNT(*) FROM Hierarhy h INNER JOIN {entityAttribValue} eav ON h.id == eav.entity_id WHERE h.parent == {entity.IdInFactory} AND eav.value_id == {value_id} AND eav.attrib_id == {quickAttribEvvirelName.attrib.id}";

                                // True only if every direct child has a value row with the first
                                // child's value_id. For example, 4 children with 4 matching rows
                                // gives true and a non-empty name.
                                result = items_count == sqlc.ExecuteScalar<int>(sql_name_count);
                                return ResultInfo.Ok;
                            }
                        }
                        break;
                    }
                    return ResultInfo.Ok;
                });
                name = out_name;
                return result;
            }
            /// <summary>
            /// The stored long value is cast directly to HierarchyNodeType. Without the cache the
            /// result is Unknown.
            /// </summary>
            public HierarchyNodeType EntityNodeType(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId)
                    return HierarchyNodeType.Unknown;
                else if (quickAttribItemNodeType is not null) 
                {
                    var nodeType = (HierarchyNodeType)quickAttribItemNodeType.GetLong(entity.IdInFactory);
                    return nodeType;
                }
                return HierarchyNodeType.Unknown;
            }
            /// <summary>
            /// Returns true when every direct child has the same node type as the first child, and
            /// reports that type in nodeType. Leaves, foreign entities and a missing cache give
            /// false.
            /// </summary>
            public bool EntityChildrenNodeTypeTheSame(EntityID entity, out HierarchyNodeType nodeType)
            {
                nodeType = HierarchyNodeType.Unknown;

                if (entities_factory_id != entity.FactoryId || quickAttribItemNodeType is null)
                    return false;

                var result = false;
                var finalNodeType = HierarchyNodeType.Unknown;

                try_transaction((_sqlc) =>
                {
                    while (true)
                    {
                        if (rightId(entity.IdInFactory) <= entity.IdInFactory) break;
                        
                        // The first child's node type becomes the reference. Its numeric value is
                        // then used as the value_id to match among the other children.
                        var item = sqlc.Table<Hierarhy>().FirstOrDefault(row => row.parent == entity.IdInFactory);
                        if (item is null) break;
                        
                        finalNodeType = (HierarchyNodeType)quickAttribItemNodeType.GetLong(item.id);
                        var items_count = sqlc.ExecuteScalar<int>($"SELECT COUNT(*) FROM Hierarhy WHERE parent == {entity.IdInFactory}");
                        var entityAttribValue = entityAttribValueTableName(quickAttribItemNodeType.attrib, out var islarge);
                        long node_type_value_id = (long)finalNodeType;
                        string sql_node_type_count = null;
                        if (islarge)
                            sql_node_type_count = $"SELECT COUNT(*) FROM Hierarhy h INNER JOIN {entityAttribValue} eav ON h.id == eav.entity_id WHERE h.parent == {entity.IdInFactory} AND eav.value_id == ?";
                        else
                            sql_node_type_count = $"SELECT COUNT(*) FROM Hierarhy h INNER JOIN {entityAttribValue} eav ON h.id == eav.entity_id WHERE h.parent == {entity.IdInFactory} AND eav.value_id == ? AND eav.attrib_id == {quickAttribItemNodeType.attrib.id}";

                        // node_type_value_id is bound to the ? placeholder. Equality with
                        // items_count means every direct child stores that same value.
                        result = items_count == sqlc.ExecuteScalar<int>(sql_node_type_count, node_type_value_id);
                        break;
                    }
                    return ResultInfo.Ok;
                });
                nodeType = finalNodeType;
                return result;
            }

            /// common using
            public IEnumerable<EntityID> EntityChildren(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId)
                {
                    yield break;
                }
                else
                {
                    // The query runs only when the caller enumerates, and it runs without the sqlc
                    // lock. Each child carries its right id as the third EntityID field.
                    foreach (var child in sqlc.Table<Hierarhy>().Where(row => row.parent == entity.IdInFactory))
                        yield return new EntityID(entities_factory_id, child.id, child.right);
                }
            }

            /// <summary>
            /// Unlike EntityChildren, there is no FactoryId comparison. The children of
            /// entity.IdInFactory are read from this connection whichever factory the entity names.
            /// </summary>
            public IEnumerable<EntityID> EntityChildrenParent(EntityID entity)
            {
                foreach (var child in sqlc.Table<Hierarhy>().Where(row => row.parent == entity.IdInFactory))
                    yield return new EntityID(entities_factory_id, child.id, child.right);
            }
            public bool EntityHasChildren(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId)
                    return false;
                // An entity has children exactly when its right id is above its own id.
                return RightId(entity.IdInFactory) > entity.IdInFactory;
            }

            public bool EntityIsParent(EntityID entityParent, EntityID entityChild)
            {
                if (
                    (entities_factory_id != entityParent.FactoryId)
                    || (entities_factory_id != entityChild.FactoryId)
                    ) return false;
                // Descendants occupy the ids after the parent up to its right id. For example, a
                // parent with id 5 and right 9 contains the ids 6 through 9, so 9 is a descendant
                // and 10 is not.
                return entityChild.IdInFactory > entityParent.IdInFactory
                    && entityChild.IdInFactory <= RightId(entityParent.IdInFactory)
                    ;
            }

            /// <summary>
            /// Counts only direct children, not the whole subtree. It queries without taking the
            /// sqlc lock.
            /// </summary>
            public int EntityCountChildren(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId)
                    return 0;
                return sqlc.ExecuteScalar<int>($"SELECT COUNT(*) FROM Hierarhy WHERE parent == {entity.IdInFactory}");
            }

            public EntityID EntityParent(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId)
                    return EntityID.Empty;
                // A parent id of 0 marks a top-level entity. Its parent is then
                // entityFactoryParent, the entity this factory hangs under.
                var entity_parent_id = ParentId(entity.IdInFactory);
                if (entity_parent_id > 0)
                    return new EntityID(entities_factory_id, entity_parent_id, 0);
                else
                    return this.entityFactoryParent;
            }

            public List<EntityID> EntityPath(EntityID entity)
            {
                var path = new List<EntityID>();
                EntityPathNonAlloc(entity, path);
                return path;
            }
            /// <summary>
            /// Fills list in place so callers can reuse one list. The list is cleared first, and a
            /// foreign entity leaves it empty.
            /// </summary>
            public void EntityPathNonAlloc(EntityID entity, List<EntityID> list)
            {
                list.Clear();
                if (entities_factory_id != entity.FactoryId)
                    return;
                // The path begins with the factory's own path, if any, so the entity's ancestors
                // follow the entities above the factory.
                if (entityFactoryPath is not null)
                    list.AddRange(entityFactoryPath);
                lock (this.sqlc)
                {
                    var mapper = proxyHierarhyPath.StatementMapping;
                    try
                    {
                        var statementHandle = mapper.StatementHandle;
                        SQLite3.BindInt(statementHandle, 1, entity.IdInFactory);
                        // Each row returned by the path statement is appended in the order the
                        // statement yields it, with 0 as the right field.
                        while (SQLite3.Step(statementHandle) == SQLite3.Result.Row)
                        {
                            var entity_id = SQLite3.ColumnInt(statementHandle, 0);
                            list.Add(new EntityID(entities_factory_id, entity_id, 0));
                        }
                    }
                    finally
                    {
                        mapper.Finished();
                    }
                }
            }

            public void EntitySetIsSelected(EntityID entity, bool value)
            {
                if (entities_factory_id != entity.FactoryId)
                    return;
                // The revision is bumped after every change, even when the bit already had that
                // value.
                IsSelectedStates.Set(entity.IdInFactory, value);
                IsSelectedStates.IncRevision();
            }
            public bool EntityGetIsSelected(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId)
                    return false;
                return IsSelectedStates.IsSet(entity.IdInFactory);
            }
            public bool EntityGetIsSelectedInHierarchy(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId)
                    return false;
                return IsSelectedStatesInHierarchy.IsSet(entity.IdInFactory);
            }
            // post selection for Navigation
            public void EntitySetIsPostSelected(EntityID entity, bool value)
            {
                // Post-selection is kept in its own bitset, separate from IsSelectedStates, and
                // follows the same set-then-bump-revision order.
                if (entities_factory_id != entity.FactoryId) return;
                IsPostSelectedStates.Set(entity.IdInFactory, value);
                IsPostSelectedStates.IncRevision();
            }
            public bool EntityGetIsPostSelected(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId)
                    return false;
                return IsPostSelectedStates.IsSet(entity.IdInFactory);
            }
            public bool EntityIsAnyChildsSelected(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId)
                    return false;
                // Tests the descendants only, from id + 1 through right, passing last + 1 as the
                // upper bound. A leaf has right equal to its id, which gives an empty range.
                var last = RightId(entity.IdInFactory);
                return IsSelectedStates.IsAnySet(entity.IdInFactory + 1, last + 1);
            }
            public int EntityGetAllSelectedChildrenCount(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId)
                    return 0;
                var last = RightId(entity.IdInFactory);
                return IsSelectedStates.GetCountSetted(entity.IdInFactory + 1, last + 1);
            }

            public IEnumerable<EntityID> EntityChildrenIsSelectedOrIsAnyChildsSelected(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId)
                {
                    yield break;
                }
                else
                {
                    foreach (var child in
                        sqlc.Table<Hierarhy>()
                        .Where(row => row.parent == entity.IdInFactory))
                    {
                        // The range starts at child.id, so a child is yielded when it is selected
                        // itself or when any of its descendants is selected.
                        if (IsSelectedStates.IsAnySet(child.id, child.right + 1))
                            yield return
                                new EntityID(entities_factory_id, child.id, child.right);
                    }
                }
            }
            /// <summary>
            /// Each hide and require method updates its base bitset, then either sets every
            /// in-hierarchy bit when the parent is flagged or rebuilds the in-hierarchy set from
            /// the base bitset.
            /// </summary>
            public void EntitiesHiden(bool isParentHidden)
            {
                if (isParentHidden)
                    IsHiddenStatesInHierarchy.Set();
                else
                    MakeHiddenStatesInHierarchy();
            }

            public void EntitiesSelectedHide(bool isParentHidden)
            {
                // The selection is merged into the hidden set before the in-hierarchy set is
                // refreshed, so the refresh sees the new marks.
                IsHiddenStates.OR(IsSelectedStates);
                if (isParentHidden)
                    IsHiddenStatesInHierarchy.Set();
                else
                    MakeHiddenStatesInHierarchy();
            }
            public void EntitiesSelectedUnhide(bool isParentHidden)
            {
                IsHiddenStates.AND_XOR(IsSelectedStates);
                if (isParentHidden)
                    IsHiddenStatesInHierarchy.Set();
                else
                    MakeHiddenStatesInHierarchy();
            }

            /// <summary>
            /// Clears all hidden marks, then hides every subtree that contains no selected entity.
            /// When a parent is hidden, or a parent is selected, only the in-hierarchy set changes.
            /// </summary>
            public void EntitiesSelectedIsolate(bool isParentHidden)
            {
                IsHiddenStates.Reset();
                if (isParentHidden)
                {
                    IsHiddenStatesInHierarchy.Set();
                }
                else if (IsAnyParentSelected) 
                {
                    IsHiddenStatesInHierarchy.Reset();
                }
                else
                {
                    try_transaction((_sqlc) =>
                    {
                        var item_count = IsHiddenStates.Count;
                        var indx = 1;
                        // Walks the tree in id order. A subtree that holds a selection is entered
                        // by moving to the next id. A subtree without one is hidden at its root
                        // and skipped whole. For example, id 1 with right 4 and nothing selected
                        // hides 1, and the walk continues at 5.
                        while (indx < item_count)
                        {
                            var right = rightId(indx);
                            if (IsSelectedStatesInHierarchy.IsAnySet(indx, right + 1))
                            {
                                indx++;
                            }
                            else
                            {
                                IsHiddenStates.Set(indx, true);
                                indx = right + 1;
                            }
                        }
                        return ResultInfo.Ok;
                    });
                    // Runs after the walk so the rebuilt in-hierarchy set reflects the new root
                    // marks.
                    MakeHiddenStatesInHierarchy();
                }
            }
            /// <summary>
            /// Clears both the hidden and the in-hierarchy hidden sets, with no database access.
            /// </summary>
            public void EntitiesUnhideAll()
            {
                IsHiddenStates.Reset();
                IsHiddenStatesInHierarchy.Reset();
            }

            /// <summary>
            /// Unlike the selection setters, this does not bump a revision and does not refresh
            /// IsHiddenStatesInHierarchy.
            /// </summary>
            public void EntitySetIsHidden(EntityID entity, bool value)
            {
                if (entities_factory_id != entity.FactoryId)
                    return;
                IsHiddenStates.Set(entity.IdInFactory, value);
            }


            public bool EntityGetIsHidden(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId)
                    return false;
                return IsHiddenStates.IsSet(entity.IdInFactory);
            }

            public bool EntityGetIsHiddenInHierarchy(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId)
                    return false;
                return IsHiddenStatesInHierarchy.IsSet(entity.IdInFactory);
            }
            /// <summary>
            /// Mirrors the hide pair for the required flags, merging the selection and then setting
            /// or rebuilding the in-hierarchy required set.
            /// </summary>
            public void EntitiesSelectedRequire(bool isParentRequere)
            {
                IsRequiredStates.OR(IsSelectedStates);
                if (isParentRequere)
                    IsRequiredStatesInHierarchy.Set();
                else
                    MakeRequiredStatesInHierarchy();
            }
            public void EntitiesSelectedUnrequire(bool isParentRequere)
            {
                IsRequiredStates.AND_XOR(IsSelectedStates);
                if (isParentRequere)
                    IsRequiredStatesInHierarchy.Set();
                else
                    MakeRequiredStatesInHierarchy();
            }

            public void EntitiesUnrequireAll()
            {
                IsRequiredStates.Reset();
                IsRequiredStatesInHierarchy.Reset();
            }
            public bool EntityGetIsRequired(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId)
                    return false;
                return IsRequiredStates.IsSet(entity.IdInFactory);
            }
            public bool EntityGetIsRequiredInHierarchy(EntityID entity)
            {
                if (entities_factory_id != entity.FactoryId)
                    return false;
                return IsRequiredStatesInHierarchy.IsSet(entity.IdInFactory);
            }

            /// <summary>
            /// Определяет путь до выбранного элемента, если он не содержит атрибута 
            /// <para>
            /// 1.index - это список сдвигов в буфере начала предков.
            /// </para>
            /// сдвиг = buffer.Count в момент внесения первого предка 
            /// <para>
            /// 2.buffer - собственно буффер для пути.
            /// </para>
            /// </summary>
            bool getPathSelected(List<EntityID> parent, List<int> index, List<EntityID> buffer, int indx, out int right, ref int offset, ref int added, int count)
            {
                // Despite the name has_attrib, this tests the selection bitset. Each selected
                // entity is first counted against offset, so the first offset hits are skipped.
                // Once offset reaches 0, later hits are written to buffer behind a copy of their
                // ancestors.
                var has_attrib = IsSelectedStates;
                if (has_attrib.IsSet(indx))
                {
                    if (offset > 0)
                    {
                        offset--;
                    }
                    else
                    {
                        // начало нового семейства: [3,2,5,0,7,8] -->> index = [0,2,5]
                        index.Add(buffer.Count);
                        buffer.AddRange(parent);
                        buffer.Add(new EntityID(EntitiesFactoryId, indx, 0));

                        added++;
                        // Stops the whole recursion once count entries have been added. right is
                        // set to 0 and false propagates up through every caller.
                        if (added == count)
                        {
                            right = 0;
                            return false;
                        }
                    }
                }
                // A selected node is also descended into, so a selected descendant gets its own
                // entry with this node in its ancestor path.
                right = rightId(indx);
                if (indx == right)
                {
                    return true;
                }
                else
                {
                    var indx_start = indx + 1;
                    // Recurses only when the subtree holds a selection. Each child subtree starts
                    // at indx_start, and the next sibling begins right after that child's right
                    // id.
                    if (has_attrib.IsAnySet(indx_start, right + 1))
                    {
                        var list = new List<EntityID>(parent);
                        list.Add(new EntityID(EntitiesFactoryId, indx, 0));

                        while (indx_start <= right)
                        {
                            if (false == getPathSelected(list, index, buffer, indx_start, out int _right, ref offset, ref added, count))
                                return false;
                            indx_start = _right + 1;
                        }
                    }
                    return true;
                }
            }
            /// <summary>
            /// Pages through the selected entities in tree order. Passing the previous offset and
            /// added values lets a later call continue from where an earlier one stopped, with
            /// count as the stopping total for added.
            /// </summary>
            public void GetPathSelected(List<EntityID> parent, List<int> index, List<EntityID> buffer, ref int _offset, ref int _added,
                int count
                )
            {
                // ref parameters cannot be used inside a lambda in C#, so the values are copied
                // into locals and written back after the transaction.
                var offset = _offset;
                var added = _added;
                try_transaction((_cdbc) =>
                {
                    var item_count = IsSelectedStates.Count;
                    var indx = 1;

                    // Each pass handles one top-level subtree and then jumps past its right id to
                    // the next one.
                    while (indx < item_count)
                    {
                        if (false == getPathSelected(parent, index, buffer, indx, out int right, ref offset, ref added, count))
                            break;
                        indx = right + 1;
                    }
                    return ResultInfo.Ok;
                });

                _offset = offset;
                _added = added;
            }

            /// <summary>
            /// 0L means "no evvirel id": a foreign factory, no attribute, or no stored value.
            /// </summary>
            public long GetEvvirelIdByEntityId(EntityID entity)
            {
                // Reads the value under the sqlc lock through the quick-attribute cache.
                if (entities_factory_id != entity.FactoryId)
                    return 0L;
                else if (quickAttribItemEvvirelId is not null)
                {
                    lock (this.sqlc)
                    {
                        var value = quickAttribItemEvvirelId.GetValue(entity.IdInFactory);
                        if (value is not null)
                            return value.Long;
                    }
                }
                return 0L;
            }
            /// <summary>
            /// Entities without a stored value are skipped, so the list can be shorter than the
            /// input and positions need not match. The result is null when the attribute cache is
            /// absent.
            /// </summary>
            public List<long> GetEvvirelIdsByEntities(IReadOnlyCollection<int> entities)
            {
                if (quickAttribItemEvvirelId is null)
                    return null;

                var result = new List<long>(entities.Count);

                lock (this.sqlc)
                {
                    foreach (var entity in entities)
                    {
                        var value = quickAttribItemEvvirelId.GetValue(entity);
                        if (value is not null)
                            result.Add(value.Long);
                    }
                }
                return result;
            }

            /// <summary>
            /// Appends every entity mapped to the evvirel id to result without clearing it, and
            /// returns how many were added. The result is 0 when the lookup proxy is absent.
            /// </summary>
            public int GetEntityIDsByEvvirelId(long evvirelId, List<EntityID> result)
            {
                if (proxyIdByEvvirelId is null) return 0;
                var count = 0;
                try_transaction((_cdbc) =>
                {
                    var list = proxyIdByEvvirelId.With(evvirelId);
                    if (list is not null)
                    {
                        var list_count = list.Count;
                        for (int index = 0; index < list_count; index++)
                            result.Add(new EntityID(entities_factory_id, list[index].entity_id, 0));
                        count = list_count;
                    }
                    return ResultInfo.Ok;
                });
                return count;
            }
            /// <summary>
            /// Same lookup, but it appends bare in-factory ids instead of EntityID values.
            /// </summary>
            public int GetEntityIDsByEvvirelId(long evvirelId, List<int> result)
            {
                if (proxyIdByEvvirelId is null) return 0;
                var count = 0;
                try_transaction((_cdbc) =>
                {
                    var list = proxyIdByEvvirelId.With(evvirelId);
                    if (list is not null)
                    {
                        var list_count = list.Count;
                        for (int index = 0; index < list_count; index++)
                            result.Add(list[index].entity_id);
                        count = list_count;
                    }
                    return ResultInfo.Ok;
                });
                return count;
            }
            /// <summary>
            /// An empty or null atid returns 0 without querying. The caller must have checked that
            /// proxyIdByATID is non-null and must run inside a transaction.
            /// </summary>
            int restoreIdsByAuthoringToolID(string atid, List<EntityID> result)
            {
                if (!string.IsNullOrEmpty(atid))
                {
                    var list = proxyIdByATID.With(atid);
                    if (list is not null)
                    {
                        var list_count = list.Count;
                        for (int index = 0; index < list_count; index++)
                            result.Add(new EntityID(entities_factory_id, list[index].entity_id, 0));
                        return list_count;
                    }
                }
                return 0;
            }
            /// <summary>
            /// Appends matches to result without clearing it, and returns the number appended.
            /// </summary>
            public int GetEntityIDsByAuthoringToolID(string atid, List<EntityID> result)
            {
                if (proxyIdByATID is null) return 0;
                var count = 0;
                try_transaction((_sqlc) =>
                {
                    count = restoreIdsByAuthoringToolID(atid, result);
                    return ResultInfo.Ok;
                });
                return count;
            }
            /// <summary>
            /// Resolves both authoring-tool ids of every clash item to entities of this factory and
            /// appends them to that item's cache0 and cache1 lists.
            /// </summary>
            public void RestoreClashGroupEntities(vim.Marker.Clash clash_group)
            {
                if (proxyIdByATID is null)
                    return;
                try_transaction((_sqlc) =>
                {
                    // чтобы снизить общее число выделений памяти
                    var result = new List<EntityID>();
                    // Interrupting stops at an item boundary, so items already processed keep what
                    // was added.
                    foreach (var item in clash_group.Items)
                    {
                        if (IsRequestInterrupt) break;
                        result.Clear();
                        if (restoreIdsByAuthoringToolID(item.AuthoringToolId0, result) > 0)
                        {
                            lock (item)
                            {
                                // The lock on the item guards its cache lists. A new list is built
                                // as a copy because result is cleared and reused for the next id.
                                if (item.cache0 is null)
                                {
                                    item.cache0 = new List<EntityID>(result);
                                }
                                else
                                {
                                    foreach (var cache0 in result)
                                    {
                                        item.cache0.Add(cache0);
                                    }
                                }
                            }
                        }

                        result.Clear();
                        // The second id fills cache1 in the same way, so each side of the item
                        // collects its own matches.
                        if (restoreIdsByAuthoringToolID(item.AuthoringToolId1, result) > 0)
                        {
                            lock (item)
                            {
                                if (item.cache1 is null)
                                {
                                    item.cache1 = new List<EntityID>(result);
                                }
                                else
                                {
                                    foreach (var cache1 in result)
                                    {
                                        item.cache1.Add(cache1);
                                    }
                                }
                            }
                        }
                    }
                    return ResultInfo.Ok;
                }, false);
            }
        }
    }
 }
}
