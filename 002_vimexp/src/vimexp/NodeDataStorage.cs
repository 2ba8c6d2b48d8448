/*
 * Writes export node records into a fresh SQLite file: node data rows, node instance rows linking
 * an entity to a node and its parent, and mesh instance rows. The constructor opens one
 * transaction that stays open across all inserts until Dispose commits and closes the connection.
 * Ids come from in-memory counters. StartInstance and DoneInstance keep a parent stack that
 * AddNodeDataAndInstance reads. FixDB later rewrites the entity ids in NodeInstance after entities
 * are renumbered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SQLite;
using ralveto.db;
using amazon.lib;

namespace vimexp
{
    public class NodeDataStorage : StorageBase
    {
        public const string FileExtension = "db_vimexp";

        SQLiteConnection dbc;
        /// <summary>
        /// Shared by AddNodeData and StartInstance, so node ids and hierarchy instance ids come
        /// from one sequence starting at 1.
        /// </summary>
        int currentId;
        int currentMeshId;

        public static NodeDataStorage CreateInDirectory(string directory)
        {
            // The "N" format gives 32 hex digits with no dashes, making the file name unique
            // within the directory.
            var fileName = Path.ChangeExtension(System.Guid.NewGuid().ToString("N"), FileExtension);
            return Create(Path.Combine(directory, fileName));
        }

        public static NodeDataStorage Create(string dbPath)
        {
            var dbc = CreateDB(dbPath);
            return new NodeDataStorage(dbPath, dbc);
        }

        /// <summary>
        /// One reusable row object per table. Each insert overwrites its fields, so calls must not
        /// overlap.
        /// </summary>
        readonly ralveto.db.NodeData _nodeData = new ralveto.db.NodeData();
        readonly NodeInstance _nodeDataInstance = new NodeInstance();
        readonly NodeMeshInstance _nodeDataMeshInstance = new NodeMeshInstance();
        readonly Stack<int> _hierarchyIdStack = new Stack<int>(100);

        int prevMeshId = -1;

        public int AddNodeData(NodeData nodeData, int nodeId = -1)
        {
            // -1 means allocate the next id; for example, currentId 5 yields 6. An explicit id
            // leaves the counter unchanged.
            if (nodeId == -1)
            {
                nodeId = ++currentId;
            }

            if (nodeData.meshId != null)
            {
                // Warns when mesh ids go down, for example from 10 to 7. The > 0 test skips the
                // check until a positive mesh id has been seen.
                if (prevMeshId > 0 && prevMeshId > nodeData.meshId.Value)
                {
                    Log.WarningOnce(3, $"AddNodeData: prevMeshId ({prevMeshId}) > nodeData.meshId ({nodeData.meshId})");
                }

                prevMeshId = (int) nodeData.meshId;
            }

            _nodeData.id = nodeId;
            _nodeData.mesh_id = nodeData.meshId;
            _nodeData.mesh_count = nodeData.meshCount;
            _nodeData.skin_id = nodeData.skinId;
            // Transforms are stored as serialized blobs; null stays null.
            _nodeData.transform = nodeData.transform != null ? vim.Transform_d.SerializeToBytes(nodeData.transform) : null;
            _nodeData.geom_transform = nodeData.geometryTransform != null ? vim.Transform_d.SerializeToBytes(nodeData.geometryTransform) : null;


            dbc.Insert(_nodeData);

            return nodeId;
        }

        public int AddNodeDataAndInstance(int entityId, NodeData nodeData, int nodeId = -1)
        {
            nodeId = AddNodeData(nodeData, nodeId);
            // The parent is the id from the most recent StartInstance not yet closed, or 0 at the
            // top level.
            var parent = _hierarchyIdStack.Count > 0 ? _hierarchyIdStack.Peek() : (int?) null;
            AddNodeInstance(entityId, nodeId, parent ?? 0);
            return nodeId;
        }

        public void AddNodeInstance(int entityId, int nodeDataId, int parentId = 0)
        {
            _nodeDataInstance.entity_id = entityId;
            _nodeDataInstance.id = nodeDataId;
            _nodeDataInstance.parent_id = parentId;

            dbc.Insert(_nodeDataInstance);
        }

        public int AddMeshInstance(int meshId)
        {
            // Mesh instance ids use their own counter, separate from node ids.
            _nodeDataMeshInstance.id = ++currentMeshId;
            _nodeDataMeshInstance.mesh_id = meshId;
            dbc.Insert(_nodeDataMeshInstance);
            return currentMeshId;
        }

        public int StartInstance()
        {
            // The returned id becomes the parent for later AddNodeDataAndInstance calls until
            // DoneInstance pops it. Pop throws if the stack is empty.
            var id = ++currentId;
            _hierarchyIdStack.Push(id);
            return id;
        }

        public void DoneInstance(int parent = -1)
        {
            _hierarchyIdStack.Pop();
        }

        public void Dispose(bool isCanceled)
        {
            // Skipped on cancel, since an aborted walk can leave instances open.
            if (!isCanceled && _hierarchyIdStack.Count != 0)
            {
                Log.Warning($"NodeDataStorage : StartInstance-DoneInstance mismatch (_hierarchyPersistentStack.Count = {_hierarchyIdStack.Count})");
            }

            if (dbc != null)
            {
                // Commits the transaction opened in the constructor. Setting dbc to null makes a
                // second Dispose do nothing.
                dbc.Commit();
                CloseDB(dbc);
                dbc = null;
            }
        }

        private NodeDataStorage(string dbFilePath, SQLiteConnection dbc)
        {
            this.dbc = dbc;
            this.FilePath = dbFilePath;
            dbc.BeginTransaction();
        }

        private static SQLiteConnection CreateDB(string dbPath)
        {
            // An existing file is deleted, so every storage starts empty.
            if (File.Exists(dbPath))
            {
                File.Delete(dbPath);
            }

            var dbc = new SQLiteConnection(dbPath, true);
            try
            {
                // Uses a DELETE journal and holds an exclusive lock. synchronous OFF skips fsync
                // for speed, at the cost of durability if the machine crashes.
                dbc.ExecuteScalar<string>("PRAGMA journal_mode = DELETE");
                dbc.ExecuteScalar<string>("PRAGMA locking_mode = EXCLUSIVE");
                dbc.ExecuteScalar<string>("PRAGMA synchronous = OFF");
                dbc.CreateTable<ralveto.db.NodeData>();
                dbc.CreateTable<NodeInstance>();
                dbc.CreateTable<NodeMeshInstance>();
                dbc.Commit();
            }
            catch (Exception e)
            {
                // Logs the error, releases the connection and rethrows with the original stack.
                Log.Write(e.ToString());
                dbc.Dispose();
                throw;
            }

            return dbc;
        }

        private static void CloseDB(SQLiteConnection dbc)
        {
            dbc.Dispose();
        }

        public void FixDB(string entityDB, Dictionary<int, int> old2newIds)
        {
            if (old2newIds == null || old2newIds.Count == 0)
            {
                Log.Write("FixNodesTable : nothing to fix");
                return;
            }

            using (ralveto.Utils.LogStopwatch.New("FixNodesTable"))
            {
                if (old2newIds != null)
                {
                    dbc.Execute("DROP table if exists EntityRemap");
                    // Remap table keyed by old_id. The keys come from a dictionary, so they cannot
                    // repeat.
                    dbc.Execute("CREATE TABLE EntityRemap ('old_id' integer primary key not null ,'new_id' integer ) WITHOUT ROWID");
                    var item = new EntityStorage.EntityRemap();
                    foreach (var entry in old2newIds)
                    {
                        item.old_id = entry.Key;
                        item.new_id = entry.Value;
                        dbc.Insert(item);
                    }
                }
                else
                {
                    throw new ArgumentNullException("FixDB : old2newIds must not be null");
                }

                var tableName = nameof(NodeInstance);
                dbc.Execute($"drop TABLE if exists {tableName}_tmp");
                dbc.Execute($"CREATE TABLE {tableName}_tmp ('entity_id' integer ,'id' integer ,'parent_id' integer)");
                // The two inserts split the rows: rows whose entity_id is remapped get new_id, and
                // all others are copied unchanged. For example, with {5→12}, entity 5 becomes 12
                // and entity 8 stays 8.
                var replacedCount = dbc.Execute($"INSERT INTO {tableName}_tmp (entity_id, id, parent_id) SELECT remap.new_id, ni.id, ni.parent_id FROM {tableName} ni, EntityRemap remap WHERE remap.old_id == ni.entity_id");
                var notReplacedCount = dbc.Execute($"INSERT INTO {tableName}_tmp (entity_id, id, parent_id) SELECT ni.entity_id, ni.id, ni.parent_id FROM {tableName} ni WHERE ni.entity_id NOT IN ( SELECT old_id FROM EntityRemap )");
                Log.Write($"EntityAttribValue1 : replaced: {replacedCount} of {notReplacedCount + replacedCount}");
                // The old table is replaced by the rebuilt one under the original name.
                dbc.Execute($"drop TABLE if exists {tableName}");
                dbc.Execute($"ALTER TABLE {tableName}_tmp RENAME TO {tableName};");
            }
        }
    }
}
