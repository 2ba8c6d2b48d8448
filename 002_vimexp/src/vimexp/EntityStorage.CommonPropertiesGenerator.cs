using System.Linq;
using System.Threading;
using amazon.lib;
using cslib;
using SQLite;
using ralveto.db;
using static ralveto.Utils;

namespace vimexp
{
    /// <summary>
    /// Генерация атрибутов для всего дерева файла
    /// </summary>
    public partial class EntityStorage
    {
        /// <summary>
        /// Adds the source file attribute to every entity, and a layer attribute to each instance
        /// together with its whole subtree.
        /// </summary>
        public class CommonPropertiesGenerator : PostExportProcessBase
        {
            private readonly string _sourceFileAttValue;

            private CommonPropertiesGenerator(EntityStorage storage, string sourceFileAttValue) : base(storage)
            {
                _sourceFileAttValue = sourceFileAttValue;
            }

            public static void Run(EntityStorage storage, string sourceFileAttValue, CancellationToken cancellationToken)
            {
                var processor = new CommonPropertiesGenerator(storage, sourceFileAttValue);
                processor.Execute(cancellationToken);
            }

            protected override void Execute(CancellationToken cancellationToken)
            {
                using (LogStopwatch.New("CommonPropertiesGenerator"))
                {
                    //
                    // В конвертирующем коде гарантировано наличие хотя бы одного элемента в Hierarchy
                    // Но не все утилиты гарантируют
                    var dbValid = IsDbValid();
                    if (!dbValid)
                        return;
                    
                    // A separate transaction is used here, since the worker's bulk transaction has
                    // already been committed.
                    _storage.dbc.BeginTransaction();
                    GenerateCommonProperties();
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
            /// Группа вставок, каждая образует отдельный набор значений свойств
            /// </summary>
            private void GenerateCommonProperties()
            {
                SQLiteConnection dbc = _storage.dbc;
                
                _storage.AddAttribute(EntityAttributes.NwSourceFileAttrib, out int sourceFileAttId);
                _storage.AddAttribute(EntityAttributes.NwLayerAttrib, out int layerAttId);

                // для всех элементов, что создаются в дальнейшем, проставляем имя файла
                var sourceFileValString = new ValueString { value = _sourceFileAttValue };
                dbc.Insert(sourceFileValString);
                // Every Hierarhy row, the root-level ones included, gets one source file row.
                string commandText =
                    @"INSERT INTO EntityAttribValue (entity_id, attrib_id, value_id) " +
                    $"SELECT Hierarhy.id as entity_id, {sourceFileAttId} as attrib_id, {sourceFileValString.id} as value_id " +
                    "FROM Hierarhy";
                dbc.ExecuteScalar<int>(commandText);

                // проставим информацию о слое только для инстансов - так будет быстрее. Обобщение по рекурсии -  в PropertySeparator
                int type = 2; // instance
                var nodeTypeAtt = _storage.FindAttribByInternalValues(EntityAttributes.EvvirelNodeTypeAttrib);
                var evvirelNamesAtt = _storage.FindAttribByInternalValues(EntityAttributes.NwNameAttrib);

                // допуск: у всех остальных видов ревизто-объектов нет имени (типа не проставлено)
                commandText =
                        $"INSERT INTO EntityAttribValue (entity_id, attrib_id, value_id) " +
                        $"SELECT Hierarhy.id as entity_id, {layerAttId} as attrib_id, names.value_id as value_id FROM Hierarhy " +
                        $"JOIN EntityAttribValue as names ON names.attrib_id = {evvirelNamesAtt.id} AND nodeTypes.entity_id = names.entity_id " +
                        $"JOIN EntityAttribValue as nodeTypes ON nodeTypes.attrib_id = {nodeTypeAtt.id} AND nodeTypes.value_id = {type} " +
                        "JOIN Hierarhy as layers ON layers.id = nodeTypes.entity_id " +
                        "WHERE Hierarhy.id <= layers.right AND Hierarhy.id >= layers.id";

                dbc.ExecuteScalar<int>(commandText);
            }

            /// <summary>
            /// Повисеть здесь, чтобы пресечь загрузку в Ревизто -- где нет вообще ничего
            /// </summary>
            private bool IsDbValid()
            {
                if (!_storage.dbc.Table<Hierarhy>().Deferred().Any())
                {
                    Log.Write($"CommonPropertiesGenerator: Hierarhy table is empty");
                    return false;
                }

                return true;
            }
        }
    }
}
