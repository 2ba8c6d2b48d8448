/*
 * Writes an exported model into a new SQLite file: a hierarchy of entities in which each entity
 * knows the last id of its subtree, plus attribute values held in attribute, value and
 * entity-attribute tables. Callers get entity ids at once from StartEntity and DoneEntity on their
 * own thread. Every database write is queued as a deferred action and run in order by one
 * long-running worker task inside a single transaction. When Done or DisposeAsync completes the
 * queue, the worker commits. If any entity exists and no cancellation arrived, it then runs the
 * common-properties, name and property-separation steps, vacuums and closes the file. RightIdFixer
 * can renumber entities depth-first and remap their attribute rows.
 */
using System.Text;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using amazon.lib;
using cslib;
using SQLite;
using ralveto;
using ralveto.db;
using static ralveto.Utils;
using vim;
using PellaTia;
using Evvirel;

namespace vimexp
{
    /// <summary>
    /// EntityStorage incapsulates responsibility for models supplied via sqlite db
    /// It provides a possibility to populate models from a right things.
    /// Supplies only Database entity and possibility to fill it's properties
    /// Hierarchy data doesn't contain information about object properties (geometry, authoring tools info and else)
    /// <code>
    ///     var db = EntityStorage.Create(dbFilePath);
    ///     int id1 = db.StartEntity();
    ///            db.AddAttribute(id1, attrib, value);
    ///            db.DoneEntity();
    ///     db.Done();
    /// </code>
    /// </summary>
    public partial class EntityStorage : StorageBase
    {
        /// <summary>
        /// Stays null until EnableAttributeValuesCopier is called. CopyEntityProperties and
        /// DropAttributeValuesCopierCache both use it without a null check.
        /// </summary>
        private AttributeValuesCopier _attribValuesCopier;

        /// <summary>
        /// Gives an entity another entity's attributes by re-inserting a contiguous range of the
        /// source's EntityAttribValue rows under the new entity id. The range comes from an
        /// EavDescCache that is fed by the storage's OnEavAdded event.
        /// </summary>
        private sealed class AttributeValuesCopier
        {
            private readonly EntityStorage _storage;
            private CommandProxy _copyCommand;
            private readonly EavDescCache _eavDescCache = new EavDescCache();

            public readonly CacheDropAction CacheDropActionInstance;

            public AttributeValuesCopier(EntityStorage storage)
            {
                _storage = storage;
                CacheDropActionInstance = new CacheDropAction(this);
                // From here on, every row inserted by the AddEntityAttribValue overloads is
                // reported with its entity id and row id, in insertion order.
                storage.OnEavAdded += _eavDescCache.OnEavAdded;
            }

            public void Dispose()
            {
                _copyCommand?.Dispose();
                // Unsubscribing stops the cache from growing once the worker loop has finished.
                _storage.OnEavAdded -= _eavDescCache.OnEavAdded;
            }

            private void DropCache()
            {
                _eavDescCache.Clear();
            }

            /// <summary>
            /// The INSERT ... SELECT takes rows from the given id onward, skips the path and
            /// evvirel id attributes, stops after LIMIT rows, and stamps each copy with the new
            /// entity id while SQLite assigns new row ids.
            /// </summary>
            private static CommandProxy CreateCommand(EntityStorage storage)
            {
                var entityPathAttribId = storage.FindAttribByInternalValues(EntityAttributes.EntityPathAttrib).id;
                var evvirelIdAttribId = storage.FindAttribByInternalValues(EntityAttributes.EvvirelIdAttrib).id;
                // в comparison-части запроса параметры считаются неуникальными
                // избегаем этого, передавая константы, найдя их значения ранее
                string commandText =
                    "INSERT INTO EntityAttribValue " +
                    "SELECT NULL id, ? entity_id, attrib_id, value_id FROM EntityAttribValue " +
                    $"WHERE id >= ? AND attrib_id NOT IN ({entityPathAttribId}, {evvirelIdAttribId})" +
                    "LIMIT ?";
                return new CommandProxy(storage.dbc, commandText);
            }

            /// <summary>
            /// Copy entity attributes from one entity to another
            /// Doesn't copy values of EntityAttributes.EntityPathAttrib and EntityAttributes.EvvirelIdAttrib attributes
            /// <para>Intended use: copy attributes from proxy blocks into instances</para>
            /// </summary>
            /// <param name="instanceEntityId">Id of recieving entity</param>
            /// <param name="sourceEntityId">Id of source entity</param>
            /// <remarks>Не потокобезопастный метод!</remarks>
            private void CopyEntityAttributes(int instanceEntityId, int sourceEntityId)
            {
                // информацию о диапазоне копируемых атрибутов запрашиваем заранее
                EavDesc eavDesc = _eavDescCache.GetEavDescForCopy(instanceEntityId, sourceEntityId);
                // максимальное кол-во копируемых атрибутов
                // по одному зарезервировано под атрибуты EntityAttributes.EntityPathAttrib и EntityAttributes.EvvirelIdAttrib
                int fromId = eavDesc.eavId;
                // The source range also holds the two per-entity rows, path and evvirel id.
                // Subtracting 2 keeps LIMIT from running into the next entity's rows. Example:
                // eavId 100 with eavCount 7 copies at most 5 rows, starting at id 100, and skips
                // the two excluded attributes.
                int numAttributes = eavDesc.eavCount - 2;

                // ленился писать вставки множества значений в EAV-таблицу,
                // поэтому полагаемся на то, что атрибуты указанных объектов идут последоваетельно
                if (_copyCommand == null)
                {
                    _copyCommand = CreateCommand(_storage);
                }
                // The command is built once and reused. Its arguments follow the order of the ?
                // placeholders: target entity_id, first row id, then LIMIT.
                _copyCommand.With(instanceEntityId, fromId, numAttributes);
            }

            /// <summary>
            /// Taken from and returned to the action pool. It runs on the worker thread, where the
            /// cache and the copy command are used.
            /// </summary>
            public sealed class CopyAction : PooledAction<CopyAction>
            {
                private int _instanceEntityId;
                private int _sourceEntityId;

                public static CopyAction Acquire(int instanceEntityId, int sourceEntityId)
                {
                    var retval = Acquire();
                    retval._instanceEntityId = instanceEntityId;
                    retval._sourceEntityId = sourceEntityId;
                    return retval;
                }

                protected override void Execute(EntityStorage exerciser)
                {
                    exerciser._attribValuesCopier.CopyEntityAttributes(_instanceEntityId, _sourceEntityId);
                }
            }

            /// <summary>
            /// One instance is created per copier and enqueued on every drop request, since it
            /// carries no per-call data.
            /// </summary>
            public sealed class CacheDropAction : IDeferredAction
            {
                private readonly AttributeValuesCopier _copier;
                public CacheDropAction(AttributeValuesCopier copier)
                {
                    _copier = copier;
                }

                public void Invoke(EntityStorage exerciser)
                {
                    _copier.DropCache();
                }
            }
        }

        /// <summary>
        /// Must be called before the rows of any entity that will serve as a copy source are
        /// written, because the cache learns ranges only from rows added after it subscribes.
        /// </summary>
        public void EnableAttributeValuesCopier()
        {
            _attribValuesCopier = new AttributeValuesCopier(this);
        }

        /// <summary>
        /// Queued like any other write, so the copy runs after all earlier queued work, including
        /// the source entity's own attribute rows.
        /// </summary>
        public void CopyEntityProperties(int instanceEntityId, int sourceEntityId)
        {
            EnqueueTask(AttributeValuesCopier.CopyAction.Acquire(instanceEntityId, sourceEntityId));
        }

        /// <summary>
        /// Queued in order with the other writes. After it runs, recorded ranges are gone and the
        /// entity open at that moment is not recorded, so only entities whose rows start later can
        /// be copied.
        /// </summary>
        public void DropAttributeValuesCopierCache()
        {
            EnqueueTask(_attribValuesCopier.CacheDropActionInstance);
        }


        /// <summary>
        /// Для диагностики времени жизни объекта. Позволяет выявить дополнительно создаваемые без нужды объекты
        /// Fixed #79454
        /// </summary>
        internal static int DbgNumInstances { get; private set; }
        /// <summary>
        /// Resets the debug counters that are shared across all instances, including the set of
        /// evvirel ids seen in the scene.
        /// </summary>
        internal static void Reset()
        {
            // Only the static counters are reset; existing instances are not touched.
            DbgNumInstances = 0;

            dbgClearEvvirelIdMap();

        }

        /// <summary>
        /// Create an EntityStorage in the specified directory, with a unique db name.
        /// </summary>
        public static EntityStorage CreateInDirectory(string directory)
        {
            // A new GUID in "N" format (32 hex digits) plus the db extension gives each storage
            // its own file name in the directory.
            var ext = EntityStorage.FileExtension;
            var unique_filename = Path.ChangeExtension(System.Guid.NewGuid().ToString("N"), ext);
            return Create(Path.Combine(directory, unique_filename));
        }

        /// <summary>
        /// CreateDB deletes any existing file at dbPath, and the constructor starts the worker task
        /// immediately.
        /// </summary>
        public static EntityStorage Create(string dbPath)
        {
            DbgNumInstances++;
            var connection = CreateDB(dbPath);
            return new EntityStorage(dbPath, connection);
        }

        private static SQLiteConnection CreateDB(string dbPath)
        {
            if (File.Exists(dbPath))
            {
                File.Delete(dbPath);
            }

            // The second argument is sqlite-net's storeDateTimeAsTicks flag.
            var connection = new SQLiteConnection(dbPath, true);
            try
            {
                connection.ExecuteScalar<string>("PRAGMA journal_mode = DELETE");
                connection.ExecuteScalar<string>("PRAGMA locking_mode = EXCLUSIVE");
                connection.ExecuteScalar<string>("PRAGMA synchronous = OFF");
                connection.ExecuteScalar<string>("PRAGMA page_size = 4096");
                connection.ExecuteScalar<string>("PRAGMA encoding = utf16");
                connection.CreateTable<Hierarhy>();
                connection.CreateTable<EntityObject>();
                connection.CreateTable<Attrib>();
                connection.CreateTable<EntityAttribValue>();
                connection.CreateTable<ValueBlob>();
                connection.CreateTable<LevelGridData>();
                connection.Commit();
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                connection.Dispose();
                throw;
            }
            return connection;
        }

        /// <summary>
        /// Returns null instead of creating a database when the file does not exist.
        /// </summary>
        private static SQLiteConnection OpenDB(string dbPath)
        {
            if (!File.Exists(dbPath))
            {
                return null;
            }
            return new SQLiteConnection(dbPath, true);
        }

        /// <summary>
        /// Queues the renumbering on the worker and then disposes the storage. The map holds only
        /// the entities whose id changed, and is null when the hierarchy is empty.
        /// </summary>
        public async Task<Dictionary<int, int>> FixRightIdsAndDisposeAsync(CancellationToken token, bool test = false)
        {
            return await RightIdFixer.ProcessAsync(this, token, test).ConfigureAwait(false);
        }

        /// <summary>
        /// One row per entity whose id changes; the SQL that rewrites EntityAttribValue joins on
        /// this table.
        /// </summary>
        [NoRowId]
        internal class EntityRemap
        {
            [PrimaryKey, Unique] public int old_id { get; set; }

            public int new_id { get; set; }
        }

        /// <summary>
        /// Renumbers entities in depth-first pre-order, so that each subtree occupies the ids from
        /// its root up to its right value. It rebuilds the hierarchy in Hierarhy2 with the new ids,
        /// rewrites entity_id in the attribute rows, and then swaps the tables.
        /// </summary>
        public class RightIdFixer
        {
            /// <summary>
            /// Класс для копирования данных без AUTOINCREMENT номеров
            /// </summary>
            private class Hierarhy2 : Hierarhy { }

            private readonly EntityStorage _entityStorage;

            private SQLiteConnection Dbc => _entityStorage.dbc;

            /// <summary>
            /// A single row object is refilled and inserted for every node.
            /// </summary>
            private readonly Hierarhy2 _hierarchy2 = new Hierarhy2();
            private Dictionary<int, int> Old2newIds { get; } = new Dictionary<int, int>();
            /// <summary>
            /// Ids of the nodes entered but not yet left during traversal; the top of the stack is
            /// the parent of the next node that closes.
            /// </summary>
            private readonly Stack<int> _hierarchyIdStack = new Stack<int>(100);
            private int _current_item_id;

            public RightIdFixer(EntityStorage entityStorage)
            {
                _entityStorage = entityStorage;
            }

            /// <summary>
            /// Walks the hierarchy from the virtual root 0, using a parent-to-children map built in
            /// memory from the whole Hierarhy table. Children are visited in the order the table
            /// returned them.
            /// </summary>
            public sealed class EntityTraverser : TreeTraverser<int>
            {
                private readonly Dictionary<int, List<int>> _childrenMap;

                public EntityTraverser(SQLiteConnection sqlc) : base(0)
                {
                    _childrenMap = CreateChildrenMap(sqlc);
                }

                protected override IEnumerable<int> GetChildren(int item)
                {
                    if (_childrenMap.TryGetValue(item, out List<int> children))
                    {
                        return children;
                    }
                    return Array.Empty<int>();
                }

                /// <summary>
                /// Rows (1, parent 0), (2, parent 1) and (3, parent 0) give {0: [1, 3], 1: [2]}. A
                /// node missing from the map has no children.
                /// </summary>
                private static Dictionary<int, List<int>> CreateChildrenMap(SQLiteConnection sqlc)
                {
                    var hierarhies = sqlc.Table<Hierarhy>().ToList();
                    var childrenMap = new Dictionary<int, List<int>>();
                    foreach (var item in hierarhies)
                    {
                        if (!childrenMap.TryGetValue(item.parent, out List<int> children))
                        {
                            children = new List<int>();
                            childrenMap[item.parent] = children;
                        }
                        children.Add(item.id);
                    }
                    return childrenMap;
                }
            }

            /// <summary>
            /// Returns null only when RunAsync reports an empty hierarchy.
            /// </summary>
            public static async Task<Dictionary<int, int>> ProcessAsync(EntityStorage entityStorage, CancellationToken token, bool test = false)
            {
                var fixer = new RightIdFixer(entityStorage);
                if (await fixer.RunAsync(token, test).ConfigureAwait(false))
                {
                    var old2newIds = fixer.Old2newIds;
                    Log.Write($"old2newIds : {old2newIds.Count} items");
                    return old2newIds;
                }
                else
                {
                    return null;
                }
            }

            /// <summary>
            /// The whole job is one queued action, so it sees every write queued before it.
            /// DisposeAsync then completes the queue and waits for the worker, and success is read
            /// only after that wait.
            /// </summary>
            public async Task<bool> RunAsync(CancellationToken token, bool test)
            {
                bool success = true;
                _entityStorage.EnqueueTask(DeferredAction.Create(() =>
                {
                    using (LogStopwatch.New("FixEntityTable"))
                    {
                        if (Dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM Hierarhy") == 0)
                        {
                            Log.Write("No hierarchy in scene");
                            success = false;
                            return;
                        }

                        // Hierarhy2 and EntityRemap are recreated empty, and the commit ends the
                        // worker's open transaction so these tables survive a rollback of the
                        // traversal.
                        Dbc.DropTable<Hierarhy2>();
                        Dbc.CreateTable<Hierarhy2>();

                        Dbc.DropTable<EntityRemap>();
                        Dbc.CreateTable<EntityRemap>();
                        Dbc.Commit();

                        var traverser = new EntityTraverser(Dbc);
                        traverser.OnNodeEnter += ProcessModelItem;
                        traverser.OnNodeLeave += DoneWithModelItem;
                        Dbc.BeginTransaction();

                        // Traversal stops as soon as cancellation is requested, and the rollback
                        // discards the remap and Hierarhy2 rows inserted so far.
                        traverser.Traverse(() => token.IsCancellationRequested);
                        if (token.IsCancellationRequested)
                        {
                            Dbc.Rollback();
                            return;
                        }

                        string inputAttribTable;

                        // In test mode the input is EntityAttribValue1, a table made by
                        // PropertySeparator. The temporary table is kept, and nothing replaces
                        // EntityAttribValue.
                        if (test)
                        {
                            inputAttribTable = "EntityAttribValue1";
                            Dbc.Execute("drop TABLE if exists EntityAttribValue_tmp");
                        }
                        else
                        {
                            inputAttribTable = "EntityAttribValue";
                        }

                        Dbc.Execute("CREATE TABLE EntityAttribValue_tmp ('id' integer primary key autoincrement not null, " +
                                    "'entity_id' integer, 'attrib_id' integer, 'value_id' integer)");

                        // Rows of remapped entities get their new entity id. Each row keeps its
                        // own id, so the order of attribute rows stays the same.
                        int changed_count = Dbc.Execute(
                            "INSERT INTO EntityAttribValue_tmp (id, entity_id, attrib_id, value_id) SELECT eav.id, remap.new_id, eav.attrib_id, eav.value_id FROM" + 
                                $" {inputAttribTable} eav," + 
                                " EntityRemap remap" +
                                " WHERE remap.old_id == eav.entity_id");

                        // Rows whose entity is absent from EntityRemap keep their entity id;
                        // together the two inserts copy every input row exactly once.
                        int unchanged_count = Dbc.Execute(
                            "INSERT INTO EntityAttribValue_tmp (id, entity_id, attrib_id, value_id) SELECT eav.id, eav.entity_id, eav.attrib_id, eav.value_id FROM" +
                                $" {inputAttribTable} eav WHERE eav.entity_id NOT IN (" +
                                    " SELECT old_id FROM EntityRemap )");

                        Log.Write($"EntityAttribValue1 : replaced: {changed_count} of {unchanged_count + changed_count}");

                        if (!test)
                        {
                            Dbc.Execute("drop table EntityAttribValue");
                            Dbc.Execute("ALTER TABLE EntityAttribValue_tmp RENAME TO EntityAttribValue;");
                            Dbc.Commit();
                        }

                        RenameHierarchy2Table();
                    }
                }));
                // DisposeAsync completes the queue, so the worker runs this action after all
                // earlier tasks, then commits and goes on to its usual post-processing.
                await _entityStorage.DisposeAsync(token);
                return success;
            }

            /// <summary>
            /// Called when a node is entered. The new id is the next counter value, and only ids
            /// that differ are recorded: if entity 5 is the third node visited, it becomes 3 and
            /// the pair (5, 3) is stored.
            /// </summary>
            private bool ProcessModelItem(int entityId)
            {
                int newId = StartEntity();
                if (entityId != newId)
                {
                    Old2newIds.Add(entityId, newId);

                    var remap = new EntityRemap
                    {
                        old_id = entityId,
                        new_id = newId,
                    };
                    Dbc.Insert(remap);
                }
                return true;
            }

            private int StartEntity()
            {
                int id = ++_current_item_id;
                _hierarchyIdStack.Push(id);
                return id;
            }

            private void DoneWithModelItem()
            {
                DoneEntity2();
            }
            /// <summary>
            /// Same rule as DoneEntity: right is the last id handed out, which is the largest id in
            /// the subtree that just closed. The parent defaults to the enclosing open node, or 0
            /// at the top.
            /// </summary>
            private void DoneEntity2(int parent = -1)
            {
                int id = _hierarchyIdStack.Pop();
                if (parent == -1) parent = _hierarchyIdStack.Count > 0 ? _hierarchyIdStack.Peek() : 0;
                AddHierarchyItem2(id, parent, _current_item_id);
            }

            private void AddHierarchyItem2(int id, int parent, int right_id)
            {
                var item = _hierarchy2;
                item.id = id;
                item.parent = parent;
                item.right = right_id;
                Dbc.Insert(item);
            }

            /// <summary>
            /// Hierarhy is replaced only when Hierarhy2 exists and has columns.
            /// </summary>
            private void RenameHierarchy2Table()
            {
                var tableInfo = Dbc.GetTableInfo("Hierarhy2");
                if (tableInfo != null && tableInfo.Count > 0)
                {
                    Dbc.DropTable<Hierarhy>();
                    Dbc.Execute("ALTER TABLE Hierarhy2 RENAME TO Hierarhy;");
                }
            }
        }


        public AttribBase TempAttrib { get; } = new AttribBase();

        /// <summary>
        /// These row objects are refilled for every insert on the worker. sqlite-net sets the new
        /// autoincrement id on the object, and callers read it right after Insert.
        /// </summary>
        readonly ValueString ValueString = new ValueString();
        readonly ValueBlob ValueBlob = new ValueBlob();
        readonly EntityAttribValue EntityAttribValue = new EntityAttribValue();
        readonly Hierarhy Hierarchy = new Hierarhy();

        private static readonly AttribEqualityComparer AttribEqualityComparerInst = new AttribEqualityComparer();
        /// <summary>
        /// Static, so duplicate evvirel ids are detected across all storages until Reset clears the
        /// set.
        /// </summary>
        private static readonly HashSet<ulong> dbg_scene_evvirel_id = new HashSet<ulong>();

        static EntityStorage()
        {
            SetupLocalizedAttributes();
        }

        /// <summary>
        /// Maps each attribute to its row id, so that each distinct attribute is inserted once.
        /// Equality uses the attribute's own equals method, and hashing uses its Hash.
        /// </summary>
        readonly Dictionary<AttribBase, int> storedAttribs = new Dictionary<AttribBase, int>(AttribEqualityComparerInst);
        /// <summary>
        /// Maps a 64-bit string hash to the id of the first ValueString stored with that hash, so
        /// repeated strings reuse one Value row.
        /// </summary>
        readonly Dictionary<long, int> stringValueHash = new Dictionary<long, int>();
        /// <summary>
        /// Ids of entities started but not yet finished; DoneEntity pops the top and takes the next
        /// one as its parent.
        /// </summary>
        readonly Stack<int> _hierarchyIdStack = new Stack<int>(100);

        private sealed class AttribEqualityComparer : IEqualityComparer<AttribBase>
        {
            public bool Equals(AttribBase left, AttribBase right)
            {
                return left.equals(right);
            }
            public int GetHashCode(AttribBase obj)
            {
                return obj.Hash.GetHashCode();
            }
        }
        /// <summary>
        /// The single queue through which all database writes reach the worker thread.
        /// </summary>
        private readonly BlockingCollection<IDeferredAction> tasks = new BlockingCollection<IDeferredAction>();

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        public bool NeedGenerateCommonProperties { get; set; } = true;

        private readonly VimedTreeNode _tempVtn = new VimedTreeNode();

        public const string FileExtension = "db";
        private SQLiteConnection dbc;
        /// <summary>
        /// The last entity id handed out. It is also the right bound written by DoneEntity and the
        /// test behind HasData.
        /// </summary>
        private int current_item_id;

        HashSet<string> dbg_scene_atids = new HashSet<string>();

        /// <summary>
        /// The worker starts at once and uses dbc from then on. LongRunning asks the scheduler for
        /// a dedicated thread, because ThreadWork blocks on the queue for the whole export.
        /// </summary>
        private EntityStorage(string dbFilePath, SQLiteConnection dbc)
        {
            this.dbc = dbc;
            FilePath = dbFilePath;

            CancellationToken cancellationToken = _cancellationTokenSource.Token;
            threadWorkTask = Task.Factory.StartNew(
                () => ThreadWork(cancellationToken),
                cancellationToken,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }


        private void AddHierarchyItem(int id, int parent, int right_id)
        {
            var pooledAction = PooledAction<AddHierarchyItemAction>.Acquire();
            pooledAction.Reset(id, parent, right_id);
            EnqueueTask(pooledAction);
        }

        /// <summary>
        /// Add data attribute and append it to storage on demand
        /// </summary>
        private void AddAttribute(AttribBase att, out int attribId)
        {
            // Names are normalized to NFC before the lookup, so the same text in composed and
            // decomposed form maps to one attribute.
            var attrib = new Attrib
            {
                category_name = att.category_name?.Normalize(NormalizationForm.FormC),
                category_display_name = att.category_display_name?.Normalize(NormalizationForm.FormC),
                name = att.name?.Normalize(NormalizationForm.FormC),
                display_name = att.display_name?.Normalize(NormalizationForm.FormC),
                value_type = att.value_type
            };

            // A cache hit returns the stored id without touching the database; a miss inserts the
            // attribute and caches its new id.
            if (storedAttribs.TryGetValue(attrib, out attribId))
            {
                return;
            }
            dbc.Insert(attrib);
            attribId = attrib.id;
            storedAttribs.Add(attrib, attribId);
        }

        /// <summary>
        /// Searches the database by name and category rather than storedAttribs, and returns null
        /// when no row matches.
        /// </summary>
        Attrib FindAttribByInternalValues(Attrib attrib)
        {
            return dbc.Find<Attrib>(record => record.name == attrib.name && record.category_name == attrib.category_name);
        }

        Attrib FindAttribByDisplayValues(Attrib attrib)
        {
            return dbc.Find<Attrib>(record => record.display_name == attrib.display_name && record.category_display_name == attrib.category_display_name);

        }

        private event Action<int, int> OnEavAdded;

        /// <summary>
        /// Meters leave rescaling off. Otherwise lengths, areas and volumes are later divided by
        /// the scale, its square and its cube; a scale of 0.001, for example, gives an area divisor
        /// of 0.000001.
        /// </summary>
        public void SetUnitInfo(UnitInfo unitInfo)
        {
            if (unitInfo.Units == Units.Meters)
            {
                return;
            }

            _needDoubleRescale = true;
            _linearUnitsScale = unitInfo.Scale;
            _areaUnitsScale = _linearUnitsScale * _linearUnitsScale;
            _volumeUnitsScale = _linearUnitsScale * _linearUnitsScale * _linearUnitsScale;
        }

        private void AddEntityAttribute(int itemId, AttribBase attrib, long value)
        {
            AddAttribute(attrib, out int attribId);
            AddEntityAttribValue(itemId, attribId, value);
        }

        private void AddEntityAttribute(int itemId, AttribBase attrib, string value)
        {
            AddAttribute(attrib, out int attribId);
            AddEntityAttribValue(itemId, attribId, value);
        }

        /// <summary>
        /// Only double values are rescaled; long, string and blob values are stored as given.
        /// </summary>
        private void AddEntityAttribute(int itemId, AttribBase attrib, double value)
        {
            AddAttribute(attrib, out int attribId);
            if (_needDoubleRescale)
            {
                value = RescaleDoubleValue(attrib, value);
            }
            AddEntityAttribValue(itemId, attribId, value);
        }

        private void AddEntityAttribute(int itemId, AttribBase attrib, byte[] value)
        {
            AddAttribute(attrib, out int attribId);
            AddEntityAttribValue(itemId, attribId, value);
        }

        /// <summary>
        /// Integer values go straight into value_id, with no Value row. The event reports the new
        /// row id to the copy cache.
        /// </summary>
        private void AddEntityAttribValue(int itemId, int attribId, long val)
        {
            var eav = EntityAttribValue;
            eav.entity_id = itemId;
            eav.attrib_id = attribId;
            eav.value_id = val;
            dbc.Insert(eav);
            OnEavAdded?.Invoke(itemId, eav.id);
        }

        bool _needDoubleRescale;
        double _linearUnitsScale;
        double _areaUnitsScale;
        double _volumeUnitsScale;

        /// <summary>
        /// Chooses the divisor by data type. With a linear scale of 2, a length of 10 becomes 5, an
        /// area of 10 becomes 2.5, and other types are returned unchanged.
        /// </summary>
        double RescaleDoubleValue(AttribBase attrib, double value)
        {
            switch (attrib.value_type)
            {
                case (int)AttributeDataType.DataLength:
                    return value / _linearUnitsScale;
                case (int)AttributeDataType.DataArea:
                    return value / _areaUnitsScale;
                case (int)AttributeDataType.DataVolume:
                    return value / _volumeUnitsScale;
                default:
                    return value;
            }
        }

        private void AddEntityAttribValue(int itemId, int attribId, double val)
        {
            var eav = EntityAttribValue;
            eav.entity_id = itemId;
            eav.attrib_id = attribId;
            // The double passes through DoubleLongUnion and is stored inline in value_id, with no
            // Value row.
            eav.value_id = new DoubleLongUnion { Double = val }.Long;
            dbc.Insert(eav);
            OnEavAdded?.Invoke(itemId, eav.id);
        }

        private void AddEntityAttribValue(int itemId, int attribId, string val)
        {
            try
            {
               // If normalization fails, the text is kept as given and the failure is only logged.
               val = val?.Normalize(NormalizationForm.FormC);
            }
            catch (Exception)
            {
                Log.Write("Normalize text failed, original text:{0}", val);
            }

            // Strings are shared by 64-bit hash. On a hit the stored text is compared, and a
            // mismatch gets a row of its own while the map keeps pointing at the first id.
            long hash = (long)Hash.Long(val);
            if (stringValueHash.TryGetValue(hash, out int attribValueId))
            {
                if (dbc.Find<ValueString>(attribValueId).value != val)
                {
                    var vstr = ValueString;
                    vstr.value = val;
                    dbc.Insert(vstr);
                    attribValueId = vstr.id;
                }
            }
            else
            {
                var vstr = ValueString;
                vstr.value = val;
                dbc.Insert(vstr);
                attribValueId = vstr.id;
                stringValueHash[hash] = attribValueId;
            }

            var eav = EntityAttribValue;
            eav.entity_id = itemId;
            eav.attrib_id = attribId;
            eav.value_id = attribValueId;
            dbc.Insert(eav);
            OnEavAdded?.Invoke(itemId, eav.id);
        }

        /// <summary>
        /// Only the fields listed in CopyVtnToTemp are placed in _tempVtn and serialized. A null
        /// node stores a null blob row.
        /// </summary>
        private void AddEntityAttribValue(int itemId, int attribId, VimedTreeNode value)
        {
            if (value != null)
            {
                CopyVtnToTemp(value);
                byte[] data = VimedTreeNode.SerializeToBytes(_tempVtn);
                AddEntityAttribValue(itemId, attribId, data);
            }
            else
            {
                AddEntityAttribValue(itemId, attribId, (byte[])null);
            }

            void CopyVtnToTemp(VimedTreeNode val)
            {
                _tempVtn.index = val.index;
                _tempVtn.transform = val.transform;
                _tempVtn.vimed_id = val.vimed_id;
                _tempVtn.source_id = val.source_id;
                _tempVtn.source_name = val.source_name;
                _tempVtn.aabb = val.aabb;
                _tempVtn.unique_id = val.unique_id;
                _tempVtn.cad_model_id = val.cad_model_id;
                _tempVtn.display_name = val.display_name;
                _tempVtn.stats = val.stats;
                _tempVtn.invisible = val.invisible;
                _tempVtn.ifcGuidAttrib = val.ifcGuidAttrib;
                _tempVtn.ifcGuidFormat = val.ifcGuidFormat;
            }
        }

        /// <summary>
        /// Every blob gets a Value row of its own; blobs are not shared the way strings are.
        /// </summary>
        private void AddEntityAttribValue(int itemId, int attribId, byte[] data)
        {
            var valueBlob = ValueBlob;
            valueBlob.value = data;
            dbc.Insert(valueBlob);

            var eav = EntityAttribValue;
            eav.entity_id = itemId;
            eav.attrib_id = attribId;
            eav.value_id = valueBlob.id;

            dbc.Insert(eav);
            OnEavAdded?.Invoke(itemId, eav.id);
        }

        #region Static methods
        /// <summary>
        /// Runs once from the static constructor and sets localized display names on the shared
        /// attribute definitions before any storage is used.
        /// </summary>
        private static void SetupLocalizedAttributes()
        {
            EntityAttributes.NwNameAttrib.category_display_name = Resources.NwItemCategoryName;
            EntityAttributes.NwNameAttrib.display_name = Resources.NwNameAttribName;

            EntityAttributes.NwTypeAttrib.category_display_name = Resources.NwItemCategoryName;
            EntityAttributes.NwTypeAttrib.display_name = Resources.NwTypeAttribName;

            EntityAttributes.NwLayerAttrib.category_display_name = Resources.NwItemCategoryName;
            EntityAttributes.NwLayerAttrib.display_name = Resources.NwLayerAttribName;

            EntityAttributes.NwSourceFileNameAttrib.category_display_name = Resources.NwItemCategoryName;
            EntityAttributes.NwSourceFileNameAttrib.display_name = Resources.NwSourceFileNameAttribName;

            EntityAttributes.NwSourceFileAttrib.category_display_name = Resources.NwItemCategoryName;
            EntityAttributes.NwSourceFileAttrib.display_name = Resources.NwSourceFileAttribName;

            EntityAttributes.EvvirelAuthoringToolAttrib.category_display_name = Resources.NwItemCategoryName;
            EntityAttributes.EvvirelAuthoringToolAttrib.display_name = Resources.EvvirelAuthoringToolAttribName;

            EntityAttributes.EvvirelExportAuthorAttrib.category_display_name = Resources.NwItemCategoryName;
            EntityAttributes.EvvirelExportAuthorAttrib.display_name = Resources.EvvirelExportAuthorAttribName;

            EntityAttributes.EvvirelExportTimeStampAttrib.category_display_name = Resources.NwItemCategoryName;
            EntityAttributes.EvvirelExportTimeStampAttrib.display_name = Resources.EvvirelExportTimeStampAttribName;

            var dict = new Dictionary<string, string>
            {
                {"LcOaNode", Resources.NwItemCategoryName},
                {"LcOaSceneBaseUserName", Resources.NwNameAttribName },
                {"LcRevitData_Type", Resources.LcRevitData_Type },
            };
            
            Constants.InitLocalized(dict);
        }

        internal static void dbgClearEvvirelIdMap()
        {
            dbg_scene_evvirel_id.Clear();
        }

        /// <summary>
        ///  могут быть две версии IFC GUID одна в виде GUID, другая - в виде обычного ifc guid
        /// вставляемый guid - всегда в виде обычного IFC guid
        /// распознавание версии GUID и конвертация в обычный IFC guid
        /// полная информация о формате - в cs_lib/Ifc/IfcGuid.cs
        /// </summary>
        public static string ConvertIfcGuid(string unique_id)
        {
            // Accepts three shapes. A 22-character string is kept as an IFC guid. A standard GUID
            // string is converted. A 45-character string is first reduced to a standard GUID.
            // Anything else is logged, and the result is null.
            if (string.IsNullOrEmpty(unique_id))
            {
                return null;
            }

            string ifcGuid = null;
            var str = unique_id;
            if (str.Length == 45)
            {
                // version with validation
                new System.Guid(str.Substring(0, 36)); // validation
                // The 45-character form is a 36-character GUID, one separator and 8 hex digits.
                // Those digits are XORed into the GUID's last 8 hex digits, and the result
                // replaces them. A malformed GUID part or hex part throws.
                var validation = int.Parse(str.Substring(37), System.Globalization.NumberStyles.AllowHexSpecifier);
                var high = int.Parse(str.Substring(28, 8), System.Globalization.NumberStyles.AllowHexSpecifier) ^ validation;
                str = str.Substring(0, 28) + high.ToString("x8");
            }

            if (str.Length == 22)
            {
                // simple ifc guid
                ifcGuid = str;
            }
            else
            {
                if (System.Guid.TryParse(str, out var guid))
                {
                    ifcGuid = Ifc.IfcGuid.ToIfcGuid(guid);
                }
                else
                {
                    Log.WriteError($"Error parsing ifc guid: {str}");
                }
            }

            return ifcGuid;
        }

        /// <summary>
        /// Yields one attribute for each discipline flag that is set, in a fixed order, so a
        /// combined value yields several.
        /// </summary>
        public static IEnumerable<Attrib> GetDisciplineAttribs(int discipline)
        {
            var disc = (SViewPoint.ViewDiscipline)discipline;
            if (disc.HasFlag(SViewPoint.ViewDiscipline.Architechture))
            {
                yield return EntityAttributes.EvvirelDisciplineArchAttrib;
            }
            if (disc.HasFlag(SViewPoint.ViewDiscipline.Structure))
            {
                yield return EntityAttributes.EvvirelDisciplineStructAttrib;
            }
            if (disc.HasFlag(SViewPoint.ViewDiscipline.Mechanic))
            {
                yield return EntityAttributes.EvvirelDisciplineMechAttrib;
            }
            if (disc.HasFlag(SViewPoint.ViewDiscipline.Electrical))
            {
                yield return EntityAttributes.EvvirelDisciplineElecAttrib;
            }
            if (disc.HasFlag(SViewPoint.ViewDiscipline.Pipes))
            {
                yield return EntityAttributes.EvvirelDisciplinePipesAttrib;
            }
        }

        /// <summary>
        /// Revit family, Revit instance and linked IFC mesh nodes return false; every other node
        /// type returns true.
        /// </summary>
        private static bool IsBATIdNodeType(HierarchyNodeType nodeType)
        {
            switch (nodeType)
            {
                case HierarchyNodeType.RevitFamily:
                case HierarchyNodeType.RevitInstance:
                case HierarchyNodeType.LinkedIfcMesh:
                    return false;
                default:
                    return true;
            }
        }

        #endregion

        /// <summary>
        /// Stores the value 1 for each discipline attribute that applies.
        /// </summary>
        private void StoreDiscipline(int item_id, int discipline)
        {
            foreach (var attrib in GetDisciplineAttribs(discipline))
            {

                AddAttribute(item_id, attrib, 1);
            }

        }


        /// <summary>
        /// Сохранение затребованных для дальнейшего порта данных, а также evvirel-id
        /// </summary>
        public void StoreEvvirelParams(int itemId, HierarchyNodeType? nodeType, string authoringToolId, EntityPath path, bool isLinkedIfc = false)
        {
            StoreEvvirelParams(itemId, nodeType, authoringToolId, null, path, 0, isLinkedIfc);
        }

        /// <summary>
        /// Сохранение затребованных для дальнейшего порта данных, а также evvirel-id
        /// </summary>
        public void StoreEvvirelParams(int itemId, HierarchyNodeType? nodeType, string authoringToolId, string ifcGuid, EntityPath path, int discipline = 0, bool isLinkedIfc = false)
        {
            // в некоторых экспортеров бывает только unique path, в некоторых бывает только флаг ATID (тогда засыпаем имя и ищем в упрощенной куче)
            if (path == null && authoringToolId == null)
            {
                Log.WriteOnce($"Both 'authoringToolId' and 'path' must not be null");
            }

            if (nodeType != null)
            {
                AddAttribute(itemId, EntityAttributes.EvvirelNodeTypeAttrib, (long)nodeType.Value);
            }

            if (authoringToolId != null)
            {
                AddAttribute(itemId, EntityAttributes.EvvirelAuthoringToolIdAttrib, authoringToolId);
            }

            if (!string.IsNullOrEmpty(ifcGuid))
            {
                // Only nodes that are not linked IFC and whose node type passes IsBATIdNodeType
                // get the converted guid. Nodes without a type, linked IFC nodes, and the excluded
                // node types keep the raw string.
                if (!isLinkedIfc && nodeType != null && IsBATIdNodeType(nodeType.Value))
                {
                    var ifcG = ConvertIfcGuid(ifcGuid);
                    AddAttribute(itemId, EntityAttributes.EvvirelIfcGuidAttrib, ifcG);
                }
                else
                {
                    AddAttribute(itemId, EntityAttributes.EvvirelIfcGuidAttrib, ifcGuid);
                }
            }

            if (path == null)
            {
                // Without a path, one is built from the authoring tool id, or from an empty name
                // when that id is null too.
                path = EntityStorage.CreatePath(authoringToolId);
            }

            // Path and evvirel id are stored at the end, after the other attributes.
            StorePathAndEvvirelId(itemId, path);

            StoreDiscipline(itemId, discipline);
        }

        /// <summary>
        /// Queues two rows, the serialized path blob and then the path hash. The copy command
        /// excludes both attributes.
        /// </summary>
        public void StorePathAndEvvirelId(int itemId, EntityPath path)
        {
            // entity path в упакованном виде всегда храним, как основу очередного идентификатора. Он нужен анализатору генератора библиотек
            byte[] pathBytes = EntityPath.SerializeToBytes(path);
            AddAttribute(itemId, EntityAttributes.EntityPathAttrib, pathBytes);
            AddAttribute(itemId, EntityAttributes.EvvirelIdAttrib, path.Hash);
            // This duplicate check runs on the caller's thread against the static set.
            if (GlobalConfig.SettingsInstance.CheckUniqueEvvirelId)
            {
                if (dbg_scene_evvirel_id.Contains(path.Hash))
                {
                    Log.WarningOnce(3, $"dbg: EvvirelId '{path.Hash}' already exist in scene");
                }
                else
                {
                    dbg_scene_evvirel_id.Add(path.Hash);
                }
            }
        }

        /// <summary>
        /// This method adds a reference to a newly created structure hierarchy
        /// In pair this method with StartEntity
        /// </summary>
        /// <param name="parent"></param>
        public void DoneEntity(int parent = -1)
        {
            // Pops the innermost open entity and queues its row with right = current_item_id, the
            // last id of its subtree. For example: Start 1, Start 2, Done gives (2, parent 1,
            // right 2); Start 3, Done gives (3, parent 1, right 3); Done gives (1, parent 0, right
            // 3).
            int id = _hierarchyIdStack.Pop();
            if (parent == -1) parent = _hierarchyIdStack.Count > 0 ? _hierarchyIdStack.Peek() : 0;
            AddHierarchyItem(id, parent, current_item_id);
        }

        /// <summary>
        /// After this, queueing throws. The worker drains what is already queued and then commits
        /// and post-processes.
        /// </summary>
        public void Done()
        {
            tasks.CompleteAdding();
        }

        /// <summary>
        /// Cancelling stops the worker's loop, so tasks still queued are not run and
        /// post-processing is skipped. Work already done is still committed.
        /// </summary>
        public async Task CancelDisposeAsync()
        {
            _cancellationTokenSource.Cancel();
            Log.Write($"Cancelling properties store task");

            await DisposeImplAsync(true).ConfigureAwait(false);
        }

        /// <summary>
        /// A token that is already cancelled cancels at once. Otherwise the queue is completed, and
        /// a later cancellation of the token is forwarded to the worker.
        /// </summary>
        public async Task DisposeAsync(CancellationToken externalToken)
        {
            bool isCanceled = externalToken.IsCancellationRequested;
            if (!isCanceled)
            {
                externalToken.Register(() => _cancellationTokenSource.Cancel());
                Done();
                Log.Write($"Waiting for properties store task to be finished");
            }
            else
            {
                _cancellationTokenSource.Cancel();
                Log.Write($"Cancelling properties store task");
            }

            await DisposeImplAsync(isCanceled).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits for the worker. An AggregateException from it is logged per inner exception and
        /// rethrown, and the task is disposed either way.
        /// </summary>
        async Task DisposeImplAsync(bool isCanceled)
        {
            DbgNumInstances--;

            try
            {
                await threadWorkTask.ConfigureAwait(false);
            }
            catch (AggregateException e)
            {
                foreach (var e1 in e.InnerExceptions)
                {
                    Log.Warning(e1.ToString());
                }
                throw;
            }
            finally
            {
                threadWorkTask.Dispose();
            }
        }

        /// <summary>
        /// Throws when StartEntity and DoneEntity calls did not balance. The steps run in a fixed
        /// order, because PropertySeparator drops the EntityAttribValue and Value tables that the
        /// first two steps write and read.
        /// </summary>
        private void ApplyPostProcessing(CancellationToken cancellationToken)
        {
            if(_hierarchyIdStack.Count != 0)
            {
                Log.Warning($"EntityStorage : StartEntity-DoneEntity mismatch (_hierarchyPersistentStack.Count = {_hierarchyIdStack.Count})");
                throw new InvalidOperationException("Object hierarchy is inconsistent");
            }

            if (NeedGenerateCommonProperties)
            {
                CommonPropertiesGenerator.Run(this, _cadModelFileName, cancellationToken);
            }

            EvvirelNameGenerator.Run(this, cancellationToken);

            PropertySeparator.Run(this, cancellationToken);
        }

        private void ThreadMainLoop(CancellationToken cancellationToken)
        {
            try
            {
                // Blocks until a task arrives, the queue is completed and empty, or the token is
                // cancelled. Tasks run one at a time, in queue order.
                foreach (var task in tasks.GetConsumingEnumerable(cancellationToken))
                {
                    task.Invoke(this);
                }
            }
            catch (OperationCanceledException)
            {
                Log.Write($"{nameof(ThreadMainLoop)} was cancelled");
            }
        }

        /// <summary>
        /// One transaction covers all queued writes, and it is committed even when cancellation
        /// ended the loop. Post-processing runs only when at least one entity was started and no
        /// cancellation arrived. The connection is closed on every path.
        /// </summary>
        private void ThreadWork(CancellationToken cancellationToken)
        {
            try
            {
                dbc.BeginTransaction();

                ThreadMainLoop(cancellationToken);
                dbc.Commit();
                _attribValuesCopier?.Dispose();
                _attribValuesCopier = null;

                if (HasData)
                {
                    Log.Write($"EntityStorage: Finished thread loop");
                }
                else
                {
                    return;
                }

                if(cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                ApplyPostProcessing(cancellationToken);
                // VACUUM runs after post-processing, outside any transaction, and rewrites the
                // file without the pages freed by dropped tables.
                dbc.Execute("VACUUM");

                var dbFileSize = new FileInfo(FilePath).Length.ToSizeString();
                Log.Write($"file size: {dbFileSize}");             
            }
            catch (Exception e)
            {
                Log.Write($"EntityStorage exception: {e}");
                throw;
            }
            finally
            {
                CloseDbConnection();
            }
        }

        /// <summary>
        /// Disposal errors are logged rather than thrown, and dbc is cleared in every case.
        /// </summary>
        private void CloseDbConnection()
        {
            try
            {
                dbc.Dispose();
            }
            catch (Exception e)
            {
                Log.Write($"EntityStorage exception: {e}");
            }
            finally
            {
                dbc = null;
            }
        }

        protected static EntityPath CreatePath(string authoringToolId)
        {
            if (authoringToolId == null)
            {
                // some empty nodes expected
                return EntityPath.CreateFromName("");
            }

            return EntityPath.CreateFromAuthoringToolId(authoringToolId);
        }

        private string _cadModelFileName;
        /// <summary>
        /// Keeps only the file-name part. Null or empty input leaves any earlier value, which
        /// CommonPropertiesGenerator later writes to every entity.
        /// </summary>
        public void SetSourceFileName(string modelFileName)
        {
            if (!string.IsNullOrEmpty(modelFileName))
            {
                _cadModelFileName = Path.GetFileName(modelFileName);
            }
        }


        /// <summary>
        /// The insert is queued so that it runs on the worker inside its transaction.
        /// </summary>
        public void AddLevelsGrids(string gridSystemName, LevelDefCollection levels, GridDefCollection grids)
        {
            EnqueueTask(DeferredAction.Create(() =>
            {
                var data = new LevelGridData() { grid_system_name = gridSystemName, levels = levels, grids = grids };
                dbc.Insert(data);
            }));
        }

        public int HierarchyDepth => _hierarchyIdStack.Count;

        /// <summary>
        /// True if at least one item was inserted (current_item_id > 0)
        /// </summary>
        public bool HasData => current_item_id > 0;

        /// <summary>
        /// Store common attributes into storage and occupy one more entity (item_id) in db
        /// </summary>
        public int StartEntity()
        {
            // Ids start at 1 and rise by one per call on the caller's thread. The id can be used
            // for attributes at once, while its hierarchy row is queued only by DoneEntity.
            var item_id = ++current_item_id;
            _hierarchyIdStack.Push(item_id);
            return item_id;
        }

        readonly Task threadWorkTask;

        /// <summary>
        /// BlockingCollection.Add throws once Done has completed the queue.
        /// </summary>
        private void EnqueueTask(IDeferredAction task)
        {
            tasks.Add(task);
        }

        #region Store attributes

        /// <summary>
        /// Wraps a closure, allocated per call and not pooled; the exerciser argument is ignored.
        /// </summary>
        private sealed class DeferredAction : IDeferredAction
        {
            private readonly Action _action;

            public static DeferredAction Create(Action action) => new DeferredAction(action);

            private DeferredAction(Action action) { _action = action; }

            public void Invoke(EntityStorage exerciser)
            {
                _action.Invoke();
            }
        }

        /// <summary>
        /// The action will be executed in a context of db-worker thread
        /// </summary>
        /// <typeparam name="TConcreteAction"></typeparam>
        private abstract class PooledAction<TConcreteAction> : IDeferredAction where TConcreteAction : PooledAction<TConcreteAction>, new()
        {
            /// <summary>
            /// Release follows Execute and returns the object to the pool, so a pooled action is
            /// not to be queued twice or kept after it runs.
            /// </summary>
            public void Invoke(EntityStorage exerciser)
            {
                Execute(exerciser);
                Release();
            }

            protected abstract void Execute(EntityStorage exerciser);

            public static TConcreteAction Acquire()
            {
                return ActionPool<TConcreteAction>.Acquire();
            }

            void Release()
            {
                ActionPool<TConcreteAction>.Release(this as TConcreteAction);
            }

        }

        /// <summary>
        /// Runs the insert on the calling thread with no queue, touching dbc and the caches
        /// directly; it belongs to code that is already executing on the worker.
        /// </summary>
        public void AddAttributeInWorkThread(int item_id, AttribBase attrib, long val)
        {
            var action = new AddLongAttributeAction();
            action.Reset(attrib, item_id, val);
            action.Invoke(this);
        }

        public void AddAttribute(int item_id, AttribBase attrib, long val)
        {
            var action = PooledAction<AddLongAttributeAction>.Acquire();
            action.Reset(attrib, item_id, val);
            EnqueueTask(action);
        }

        /// <summary>
        /// The ulong is cast unchecked, so a value above long.MaxValue is stored as a negative long
        /// with the same bits.
        /// </summary>
        public void AddAttribute(int item_id, AttribBase attrib, ulong val)
        {
            var action = PooledAction<AddLongAttributeAction>.Acquire();
            action.Reset(attrib, item_id, (long)val);
            EnqueueTask(action);
        }

        public void AddAttribute(int item_id, AttribBase attrib, double val)
        {
            var action = PooledAction<AddDoubleAttributeAction>.Acquire();
            action.Reset(attrib, item_id, val);
            EnqueueTask(action);
        }

        public void AddAttribute(int item_id, AttribBase attrib, string val)
        {
            var action = PooledAction<AddStringAttributeAction>.Acquire();
            action.Reset(attrib, item_id, val);
            EnqueueTask(action);
        }
        public void AddAttribute(int item_id, AttribBase attrib, byte[] val)
        {
            var action = PooledAction<AddBlobAttributeAction>.Acquire();
            action.Reset(attrib, item_id, val);
            EnqueueTask(action);
        }

        /// <summary>
        /// Not pooled: a new action is created for each call.
        /// </summary>
        public void AddAttribute(int item_id, AttribBase attrib, VimedTreeNode val)
        {
            var action = new AddVTNAttributeAction();
            action.Reset(attrib, item_id, val);
            EnqueueTask(action);
        }
        #endregion

        #region Attribute Actions

        /// <summary>
        /// Each action keeps its own AttribBase, filled through CopyFrom in Reset. Cleanup clears
        /// the names and the value before the action returns to the pool.
        /// </summary>
        abstract class AddAttributeAction<TAttribDataType, TConcreteAction> : PooledAction<TConcreteAction> where TConcreteAction: PooledAction<TConcreteAction>, new()
        {
            protected readonly AttribBase _attrib = new AttribBase();
            protected int _itemId;
            protected TAttribDataType _value;

            public void Reset(AttribBase attrib, int itemId, TAttribDataType value)
            {
                _attrib.CopyFrom(attrib);
                _itemId = itemId;
                _value = value;
            }

            protected abstract void AddAttribValueImpl(EntityStorage exerciser);

            protected override void Execute(EntityStorage exerciser)
            {
                AddAttribValueImpl(exerciser);
                Cleanup();
            }

            void Cleanup()
            {
                _attrib.category_name = null;
                _attrib.category_display_name = null;
                _attrib.name = null;
                _attrib.display_name = null;
                _value = default(TAttribDataType);
            }
        }

        sealed class AddLongAttributeAction : AddAttributeAction<long, AddLongAttributeAction>
        {
            protected override void AddAttribValueImpl(EntityStorage exerciser)
            {
                exerciser.AddEntityAttribute(_itemId, _attrib, _value);
            }
        }

        sealed class AddDoubleAttributeAction : AddAttributeAction<double, AddDoubleAttributeAction>
        {
            protected override void AddAttribValueImpl(EntityStorage exerciser)
            {
                exerciser.AddEntityAttribute(_itemId, _attrib, _value);
            }
        }

        sealed class AddStringAttributeAction : AddAttributeAction<string, AddStringAttributeAction>
        {
            protected override void AddAttribValueImpl(EntityStorage exerciser)
            {
                exerciser.AddEntityAttribute(_itemId, _attrib, _value);
            }
        }

        sealed class AddBlobAttributeAction : AddAttributeAction<byte[], AddBlobAttributeAction>
        {
            protected override void AddAttribValueImpl(EntityStorage exerciser)
            {
                exerciser.AddEntityAttribute(_itemId, _attrib, _value);
            }
        }

        sealed class AddVTNAttributeAction : IDeferredAction
        {
            readonly private AttribBase _attrib = new AttribBase();
            int _itemId;
            VimedTreeNode _value;

            public void Reset(AttribBase attrib, int itemId, VimedTreeNode value)
            {
                _attrib.CopyFrom(attrib);
                _itemId = itemId;
                _value = value;
            }

            /// <summary>
            /// Clears its node reference after writing; since the action is not pooled, nothing
            /// else is reset.
            /// </summary>
            public void Invoke(EntityStorage exerciser)
            {
                int attribId;
                exerciser.AddAttribute(_attrib, out attribId);
                exerciser.AddEntityAttribValue(_itemId, attribId, _value);
                _value = null;
            }
        }
        #endregion

        #region hierarchy actions
        /// <summary>
        /// Refills the storage's single Hierarhy row object for each insert. Actions run one at a
        /// time on the worker, so no two inserts use it at once.
        /// </summary>
        sealed class AddHierarchyItemAction : PooledAction<AddHierarchyItemAction>
        {
            private int _id;
            private int _parent;
            private int _rightId;

            public void Reset(int id, int parent, int rightId)
            {
                _id = id;
                _parent = parent;
                _rightId = rightId;
            }

            protected override void Execute(EntityStorage exerciser)
            {
                Hierarhy item = exerciser.Hierarchy;
                item.id = _id;
                item.parent = _parent;
                item.right = _rightId;
                exerciser.dbc.Insert(item);
            }
        }
        #endregion
    }
}
