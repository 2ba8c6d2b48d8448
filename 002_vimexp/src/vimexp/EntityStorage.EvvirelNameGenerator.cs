/*
 * Fills a generated name attribute for every entity: the entity's own name if it has one, else its
 * parent's name when it is an insert node, else its type. Execute first checks that the Hierarhy
 * and Value tables have rows and that a name or type attribute exists. It then loads parent links,
 * names, types and insert flags into arrays indexed by entity id and value id, and writes the
 * results in one transaction. That transaction is committed unless cancellation was requested, in
 * which case it is rolled back. The arrays are sized by the largest ids, so memory grows with
 * those ids rather than with row counts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using amazon.lib;
using ralveto.db;
using static ralveto.Utils;

namespace vimexp
{
    public partial class EntityStorage
    {
        /// <summary>
        /// Генерация атрибутов для всего дерева файла
        /// </summary>
        private class EvvirelNameGenerator : PostExportProcessBase
        {
            private EvvirelNameGenerator(EntityStorage storage) : base(storage)
            {
            }

            public static void Run(EntityStorage storage, CancellationToken cancellationToken)
            {
                var processor = new EvvirelNameGenerator(storage);
                processor.Execute(cancellationToken);
            }

            /// <summary>
            ///  здесь у нас нет описания иерархических атрибутов, поэтому просто проставим результат для всех
            /// </summary>
            protected sealed override void Execute(CancellationToken cancellationToken)
            {
                using (LogStopwatch.New("in EvvirelNameGenerator"))
                {
                    var isValid = IsTablesFilled();
                    if (!isValid)
                        return;

                    var attribs = GetWorkingAttribs(_storage);
                    if (!attribs.IsValid)
                        return;

                    //-- Create an array with tree structure of item numbers and write it down
                    int entitiesCount = _storage.dbc.ExecuteScalar<int>("SELECT MAX(id) FROM Hierarhy") + 1;
                    // Entity ids index the arrays directly, so the size is MAX(id)+1. For example,
                    // a largest id of 41 gives 42 slots. Slot 0 is never filled as an entity, but
                    // a root's parent link of 0 points at it.
                    var entitiesTree = GetEntitiesTree(entitiesCount);

                    //-- Create an array of item data and write it down
                    var entitiesInfo = GetEntitiesInfoOptimized(entitiesCount, attribs);

                    _storage.dbc.BeginTransaction();
                    FillEvvirelNames(entitiesInfo, entitiesTree, attribs, cancellationToken);

                    if (!cancellationToken.IsCancellationRequested)
                    {
                        _storage.dbc.Commit();
                    }
                    else
                    {
                        _storage.dbc.Rollback();
                    }
                }
            }

            /// <summary>
            /// Maps each entity id to its parent id. Roots carry parent 0, as DoneEntity writes
            /// them, so looking up a root's parent lands on the empty slot 0.
            /// </summary>
            private int[] GetEntitiesTree(int entitiesCount)
            {
                var retval = new int[entitiesCount];
                var hierarhies = _storage.dbc.Table<Hierarhy>();
                foreach (var hi in hierarhies)
                {
                    retval[hi.id] = hi.parent;
                }
                return retval;
            }

            /// <summary>
            /// Per-entity values gathered from attribute rows. A field stays null or false when the
            /// entity has no row for that attribute.
            /// </summary>
            private struct EntityInfo
            {
                public string name;
                public string type;
                public bool isInsert;

                public override string ToString()
                {
                    return $"'{name ?? "null"}' '{type ?? "null"}' '{isInsert}'";
                }
            }

            /// <summary>
            /// Scans every EntityAttribValue row and keeps only those of the three attributes.
            /// GetEntitiesInfoOptimized builds the same result but asks SQLite for only those rows.
            /// </summary>
            private EntityInfo[] GetEntitiesInfo(int entitiesCount, AttribWrapper attribs)
            {
                string[] GetAttribValues()
                {
                    // Sized by the largest id in Value so that value_id can index the array; only
                    // ValueString rows are read into it.
                    int maxValuesCount = _storage.dbc.ExecuteScalar<int>("SELECT MAX(id) FROM Value") + 1;
                    var retval = new string[maxValuesCount];
                    foreach (var vs in _storage.dbc.Table<ValueString>().Deferred())
                    {
                        retval[vs.id] = vs.value;
                    }
                    return retval;
                }

                string[] attribValues = GetAttribValues();
                var retval = new EntityInfo[entitiesCount];
            

                foreach (var eav in _storage.dbc.Table<EntityAttribValue>().Deferred())
                {
                    if (attribs.name.id == eav.attrib_id)
                    {
                        retval[eav.entity_id].name = attribValues[eav.value_id];
                    }
                    else if (attribs.nodeType.id == eav.attrib_id)
                    {
                        retval[eav.entity_id].isInsert = eav.value_id == (int)HierarchyNodeType.Insert;
                    }
                    else if (attribs.type.id == eav.attrib_id)
                    {
                        retval[eav.entity_id].type = attribValues[eav.value_id];
                    }
                }
                return retval;
            }

            /// <summary>
            /// Builds one equality test per attribute that exists and passes the ids as positional
            /// parameters. With name and type present, for example, the text becomes "attrib_id ==
            /// ? OR eav.attrib_id == ?" with two arguments. With none present it yields nothing.
            /// </summary>
            private IEnumerable<EntityAttribValue> GetEavForAttribs(AttribWrapper aw)
            {
                var attrIds = new List<object>();
                if (aw.name != null)
                {
                    attrIds.Add(aw.name.id);
                }
                if (aw.type != null)
                {
                    attrIds.Add(aw.type.id);
                }
                if (aw.nodeType != null)
                {
                    attrIds.Add(aw.nodeType.id);
                }

                if (attrIds.Count == 0)
                {
                    yield break;
                }

                // quering request with a variable number of arguments is needed
                string commandText = "SELECT * FROM EntityAttribValue eav WHERE eav.attrib_id == ?";
                for (int i = 1; i < attrIds.Count; i++)
                {
                    commandText += " OR eav.attrib_id == ?";
                }

                // The query is enumerated lazily, so rows are handed to the caller while the
                // statement is still open.
                var eavs = _storage.dbc.DeferredQuery<EntityAttribValue>(commandText, attrIds.ToArray());
                foreach (var eav in eavs)
                {
                    yield return eav;
                }
            }

            /// <summary>
            /// Same result as GetEntitiesInfo, but only rows of the needed attributes come back
            /// from SQLite.
            /// </summary>
            private EntityInfo[] GetEntitiesInfoOptimized(int entitiesCount, AttribWrapper attribs)
            {
                string[] GetAttribValues()
                {
                    int maxValuesCount = _storage.dbc.ExecuteScalar<int>("SELECT MAX(id) FROM Value") + 1;
                    var retval = new string[maxValuesCount];
                    foreach (var vs in _storage.dbc.Table<ValueString>().Deferred())
                    {
                        retval[vs.id] = vs.value;
                    }
                    return retval;
                }

                string[] attribValues = GetAttribValues();

                var retval = new EntityInfo[entitiesCount];
            

                foreach (var eav in GetEavForAttribs(attribs))
                {
                    // The null-conditional comparisons let any of the three attributes be missing:
                    // a missing attribute compares as null and matches no row.
                    if (attribs.name?.id == eav.attrib_id)
                    {
                        retval[eav.entity_id].name = attribValues[eav.value_id];
                    }
                    else if (attribs.nodeType?.id == eav.attrib_id)
                    {
                        // isInsert is true only when the node-type value equals
                        // HierarchyNodeType.Insert; any other node type leaves it false.
                        retval[eav.entity_id].isInsert = eav.value_id == (int)HierarchyNodeType.Insert;
                    }
                    else if (attribs.type?.id == eav.attrib_id)
                    {
                        retval[eav.entity_id].type = attribValues[eav.value_id];
                    }
                }
                return retval;
            }

            /// <summary>
            /// Writes one generated-name row per entity id from 1 upward, choosing its own name
            /// first, then the parent's name for an insert node, then the type. The type may itself
            /// be null and is then passed on as null. Breaking out on cancellation is followed by
            /// the rollback in Execute, so a partial set of names is never committed.
            /// </summary>
            private void FillEvvirelNames(EntityInfo[] entitiesInfo, int[] entitiesTree, AttribWrapper attribs, CancellationToken cancellationToken)
            {
                for (int entityId = 1; entityId < entitiesInfo.Length; entityId++)
                {
                    if(cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    var info = entitiesInfo[entityId];

                    if (info.name != null)
                    {
                        // AddEntityAttribValue would add just a new value
                        _storage.AddEntityAttribValue(entityId, attribs.evvirelName.id, info.name);
                    } 
                    else
                    {
                        // try to use parent's name for INSERT nodes
                        if (info.isInsert)
                        {
                            // A root insert has parent 0, whose slot holds no name, so it falls
                            // through to its type.
                            var parentId = entitiesTree[entityId];
                            var parName = entitiesInfo[parentId].name;
                            if (parName != null)
                            {
                                _storage.AddEntityAttribValue(entityId, attribs.evvirelName.id, parName);
                                continue;
                            }
                        }
                        _storage.AddEntityAttribValue(entityId, attribs.evvirelName.id, info.type);
                    }
                }
            }

            /// <summary>
            /// IsValid requires name or type, because those are the only sources of the generated
            /// value; nodeType only enables the parent-name fallback for inserts.
            /// </summary>
            class AttribWrapper
            {
                public Attrib name;
                public Attrib type;
                public Attrib nodeType;
                public Attrib evvirelName;

                public bool IsValid => name != null || type != null;
            }

            /// <summary>
            /// В кеше уже есть атриб evvirelName.id. Остальные берём из бд
            /// </summary>
            private AttribWrapper GetWorkingAttribs(EntityStorage storage)
            {
                // The generated attribute is registered first, which inserts it into the database
                // if it is new, so that the database lookup for evvirelName below finds it.
                var svnAttr = new AttribBase();
                svnAttr.CopyFrom(EntityAttributes.EvvirelNameAttrib);
                storage.AddAttribute(svnAttr, out var tmp);

                var aw = new AttribWrapper
                {
                    name = storage.FindAttribByInternalValues(EntityAttributes.NwNameAttrib),
                    type = storage.FindAttribByInternalValues(EntityAttributes.NwTypeAttrib),
                    nodeType = storage.FindAttribByInternalValues(EntityAttributes.EvvirelNodeTypeAttrib),
                    evvirelName = storage.FindAttribByInternalValues(EntityAttributes.EvvirelNameAttrib),
                };
                return aw;
            }

            /// <summary>
            /// Повисеть здесь, чтобы пресечь загрузку в Ревизто -- где нет вообще ничего
            /// </summary>
            private bool IsTablesFilled()
            {
                // Both checks stop the generator. An empty hierarchy is logged as a plain message,
                // while an empty Value table is logged as an error.
                if (!_storage.dbc.Table<Hierarhy>().Deferred().Any())
                {
                    Log.Write($"evvirelNameGenerator: Hierarhy table is empty");
                    return false;
                }

                if (!_storage.dbc.Table<ValueString>().Deferred().Any())
                {
                    Log.Write($"ERROR in EvvirelNameGenerator: Value table is empty");
                    return false;
                }

                return true;
            }
        }
    }
}
