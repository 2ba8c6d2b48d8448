/*
 * Splits the single EntityAttribValue and Value tables into numbered pairs, EntityAttribValueN and
 * ValueN, after all attributes have been written. Attributes are taken in the order the Attrib
 * table returns them. Ordinary attributes are packed into the current table until its row count
 * passes a threshold. The evvirel id, authoring tool id and ifc guid attributes each get a table
 * of their own. Every Attrib row is updated with its table number, and is flagged when it is the
 * only attribute in its table. On success the original tables are dropped after the commit; on
 * cancellation everything is rolled back.
 */
using System.Linq.Expressions;
using System.Threading;
using amazon.lib;
using SQLite;
using ralveto.db;
using static ralveto.Utils;

namespace vimexp
{
    public partial class EntityStorage
    {
        /// <summary>
        /// Превращение в набор таблиц со значением атрибута в каждом
        /// </summary>
        private class PropertySeparator : PostExportProcessBase
        {
            private PropertySeparator(EntityStorage storage) : base(storage)
            {
            }

            public static void Run(EntityStorage storage, CancellationToken cancellationToken)
            {
                var processor = new PropertySeparator(storage);
                processor.Execute(cancellationToken);
            }

            protected sealed override void Execute(CancellationToken cancellationToken)
            {
                using (LogStopwatch.New("makePropsSeparate"))
                {
                    _storage.dbc.BeginTransaction();

                    //
                    // EntityAttribValue может быть пуста ([!] не все экспортеры записывают ATID)
                    //
                    int numAttvalues = _storage.dbc.ExecuteScalar<int>("SELECT count(*) FROM EntityAttribValue");
                    if (numAttvalues == 0)
                    {
                        Log.Write($"EntityAttribValue table is empty");
                        // Nothing has been written yet, so the transaction is rolled back.
                        _storage.dbc.Rollback();
                        return;
                    }

                    // These indexes on parent, entity_id and attrib_id serve the per-attribute
                    // copy queries below. The entity_id and attrib_id indexes are dropped at the
                    // end, together with their table.
                    _storage.dbc.Execute("CREATE INDEX IF NOT EXISTS HiParent on Hierarhy (parent)");
                    _storage.dbc.Execute("CREATE INDEX IF NOT EXISTS EAViEntityId on EntityAttribValue (entity_id)");
                    _storage.dbc.Execute("CREATE INDEX IF NOT EXISTS EAViAttribId on EntityAttribValue (attrib_id)");

                    int maxEntityId = _storage.dbc.ExecuteScalar<int>("SELECT MAX(id) FROM Hierarhy");
                    // The threshold is two thirds of the entity count, but at least 10000. A
                    // largest id of 29999 gives 30000*2/3 = 20000 rows; a largest id of 5000 gives
                    // 3334, which is raised to 10000.
                    int max_rows_in_tbl = (maxEntityId + 1) * 2 / 3;

                    if (max_rows_in_tbl < 10000)
                    {
                        max_rows_in_tbl = 10000;
                    }

                    if (_storage.dbc.ExecuteScalar<int>("SELECT count(*) FROM EntityAttribValue") == 0)
                    {
                        Log.Write("EntityAttribValue table is empty");
                    }
                    else
                    {
                        int column_cnt = _storage.dbc.ExecuteScalar<int>("SELECT MAX(attrib_id) FROM EntityAttribValue");
                    }

                    // State shared by the local functions below. table_num names the current table
                    // pair, and att_in_table counts its attributes. attrib_i counts attributes
                    // from 1 and serves as the attrib_id filter in fillTables, so it matches an
                    // Attrib row only when the ids run 1, 2, 3 in the visiting order.
                    int table_num = 1;
                    int table_rows = 0;
                    string table_eav_name = null;
                    string table_v_name = null;
                    int att_in_table = 0;
                    int attrib_i = 0;
                    bool tableCreated = false;
                    
                    // Evvirel id, authoring tool id and ifc guid each get a table of their own,
                    // with a value_id index for lookups.
                    long e = EntityAttributes.EvvirelIdAttrib.HashInternal;
                    long eat = EntityAttributes.EvvirelAuthoringToolIdAttrib.HashInternal;
                    long eig = EntityAttributes.EvvirelIfcGuidAttrib.HashInternal;

                    // Creates the EntityAttribValueN and ValueN pair for the current table_num and
                    // marks a table as open.
                    void createTable()
                    {
                        table_eav_name = "EntityAttribValue" + table_num;
                        _storage.dbc.Execute(
                            $"CREATE TABLE {table_eav_name} " +
                            "('id' integer primary key autoincrement not null, 'entity_id' integer, 'attrib_id' integer, 'value_id' integer)");

                        table_v_name = "Value" + table_num;
                        _storage.dbc.Execute(
                            $"CREATE TABLE {table_v_name} " +
                            "('id' integer primary key autoincrement not null, 'value' blob)");

                        tableCreated = true;
                    }
                    
                    // Copies every row of attribute attrib_id == attrib_i into the current table
                    // pair. The Value rows keep their original ids, and INSERT OR IGNORE stores a
                    // value shared by several rows of the same table only once.
                    void fillTables()
                    {
                        _storage.dbc.Execute<int>(
                            $"INSERT INTO {table_eav_name} " +
                            "(entity_id, attrib_id, value_id) " +
                            "SELECT eav.entity_id, eav.attrib_id, eav.value_id FROM EntityAttribValue eav WHERE eav.attrib_id == ?",
                            attrib_i);

                        _storage.dbc.Execute<int>(
                            $"INSERT OR IGNORE INTO {table_v_name} " +
                             "(id, value) " +
                             "SELECT v.id, v.value FROM EntityAttribValue eav INNER JOIN Value v ON v.id == eav.value_id WHERE eav.attrib_id == ?",
                            attrib_i);
                    }

                    // An entity_id index is always added. An attrib_id index is added only when
                    // several attributes share the table. It does nothing when no table is open.
                    void endTableIndex(bool one_attrib_in_table)
                    {
                        if (table_eav_name != null)
                        {
                            _storage.dbc.Execute($"CREATE INDEX EAViEntityId{table_num} on {table_eav_name} (entity_id)");
                            if (!one_attrib_in_table)
                            {
                                _storage.dbc.Execute($"CREATE INDEX EAViAttribId{table_num} on {table_eav_name} (attrib_id)");
                            }
                        }
                    }
                    
                    // Drops ValueN when nothing was copied into it, for example when the attribute
                    // had no rows.
                    void closeValueTableIfEmpty()
                    {
                        if (_storage.dbc.ExecuteScalar<int>($"SELECT COUNT(*) FROM {table_v_name}") == 0)
                        {
                            _storage.dbc.Execute($"DROP TABLE {table_v_name}");
                        }
                    }

                    // Closes the current table: flags a lone attribute in Attrib, drops an empty
                    // value table, adds the indexes, and resets the counters so that the next
                    // attribute starts table table_num+1.
                    void endTable(Attrib attrib)
                    {
                        if (att_in_table == 1)
                        {
                            attrib.one_attrib_in_table = 1;
                            _storage.dbc.Update(attrib);
                        }

                        closeValueTableIfEmpty();

                        endTableIndex(att_in_table == 1);
                        table_rows = 0;
                        table_num++;
                        att_in_table = 0;
                        table_eav_name = null;
                        tableCreated = false;
                    }

                    // Holds the last ordinary attribute added to a table that is still open, so
                    // that a dedicated attribute can close that table first.
                    Attrib lastAttrib = null;
                    // здесь важно: атрибут-блоб (путь) - первый в списке (таблице Attrib)
                    //
                    foreach (var attrib in _storage.dbc.Table<Attrib>())
                    {
                        if (cancellationToken.IsCancellationRequested)
                            break;

                        // A dedicated attribute first closes any open shared table, so it never
                        // shares a table number with ordinary attributes.
                        if (attrib.HashInternal == e || attrib.HashInternal == eat || attrib.HashInternal == eig)
                        {
                            if (lastAttrib != null)
                            {
                                endTable(lastAttrib);
                                lastAttrib = null;
                            }

                            attrib_i++;
                            attrib.table_num = table_num;
                            _storage.dbc.Update(attrib);
                            att_in_table++;

                            createTable();
                            fillTables();

                            _storage.dbc.Execute($"CREATE INDEX EAViValueId{table_num} on {table_eav_name} (value_id)");
                            endTable(attrib);
                        }
                        else
                        {
                            // Ordinary attribute: it is appended to the open table, and a table is
                            // created only when none is open.
                            attrib_i++;
                            attrib.table_num = table_num;
                            _storage.dbc.Update(attrib);
                            att_in_table++;

                            if (!tableCreated)
                                createTable();

                            fillTables();
                            // The row count is taken after each append, so a table can exceed the
                            // threshold by the size of the last attribute added.
                            table_rows = _storage.dbc.ExecuteScalar<int>($"SELECT COUNT(*) FROM {table_eav_name}");

                            if (table_rows > max_rows_in_tbl)
                            {
                                endTable(attrib);
                                lastAttrib = null;
                            }
                            else
                            {
                                lastAttrib = attrib;
                            }
                        }
                    }

                    // Under cancellation the loop breaks early, and everything written since
                    // BeginTransaction is rolled back.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // Indexes the shared table left open after the loop. If the last attribute
                        // already closed its table, table_eav_name is null and nothing is created.
                        endTableIndex(att_in_table == 1);

                        _storage.dbc.Commit();

                        // The original tables and their indexes are dropped after the commit,
                        // outside the transaction.
                        _storage.dbc.Execute("DROP INDEX EAViEntityId");
                        _storage.dbc.Execute("DROP INDEX EAViAttribId");
                        _storage.dbc.Execute("DROP TABLE EntityAttribValue");
                        _storage.dbc.Execute("DROP TABLE Value");
                    }
                    else
                    {
                        _storage.dbc.Rollback();
                    }
                }
            }
        }
    }
}
