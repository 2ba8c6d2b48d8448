using System.Collections.Generic;
using System.Linq;
using SharedGui.Cads.Sheets.Components;
using SharedGui.Cads.Sheets.Infrastructure;
using SharedGui.Cads.Sheets.ViewModels;
using vim;

namespace Evvirel
{
    /// <summary>
    /// Builds the sheet tree for export and restores earlier selections; every sheet is keyed by
    /// the text "TempFilePath|name".
    /// </summary>
    public class SheetsProvider : BaseSheetsProvider
    {
        public SheetsProvider (SheetContainer sheetContainer, ExportParams exportParams, HostApp.Id hostId) : base(sheetContainer, exportParams, hostId)
        {
            // Runs inside the constructor, so the base state it reads must already be set by the
            // base constructor.
            InitTreeSelection(ExportParams);
        }

        /// <summary>
        /// Рекурсивный метод, который проходится по всем нодам дерева и выделяет те, на которые есть ссылки в списке события
        /// </summary>
        protected override void CheckRecursive(System.Collections.ObjectModel.ObservableCollection<SheetNode> items, List<string> prevSelected)
        {
            if (items == null) return;
            foreach (var item in items)
            {
                if (item == null) continue;
                // Children are visited before the node itself, so leaf sheets get checked before
                // their group nodes.
                if(item.Children != null && item.Children.Count != 0) 
                    CheckRecursive(item.Children, prevSelected);

                // A node is matched back to its sheet through the stored hash; group nodes carry
                // no sheet and find nothing here.
                var sheet = GetSheetById(SheetContainer, item.Hash);
                // Selection is matched by the full "TempFilePath|name" text, not by the hash, so
                // two sheets sharing a hash are still told apart here.
                if (sheet != null && prevSelected.Exists(x => x.Equals(sheet.TempFilePath + "|" + sheet.name)))
                    item.IsChecked = true;
            }
        }

        /// <summary>
        /// Метод проходится по всем листам из дереве и создаёт ноды дерева для них
        /// </summary>
        /// <param name="node"> Нода корневая </param>
        /// <param name="sheet"> Текущая директория с листами </param>
        protected override void PopulateTreeRecursive(SheetNode node, SheetContainer sheet)
        {
            // Child containers are copied first, so the loop below only adds this container's own
            // sheets.
            CopyChildrenToSheetNode(node, sheet);

            foreach (var sheetValue in sheet.Sheets)
            {
                // Sheets that have a first description are grouped under a node named by that
                // description; the rest hang straight under the root.
                if (sheetValue.desc?.descriptions?.FirstOrDefault() != null)
                {
                    // An existing group node is reused, so sheets with the same description share
                    // one group.
                    SheetNode tempNode = FindNodeWithSamePath(node, sheetValue.desc.descriptions.FirstOrDefault().value);
                    if (tempNode == null)
                    {
                        tempNode = new SheetNode()
                        {
                            Text = sheetValue.desc.descriptions.FirstOrDefault().value,
                            SSheet = null,
                            IsExpanded = true
                        };
                        tempNode.Parent.Add(node);
                        node.Children.Add(tempNode);
                    }

                    SheetNode newNode = new SheetNode()
                    {
                        Text = sheetValue.name,
                        SSheet = sheetValue,
                        Hash = (int)Hash.Int(sheetValue.TempFilePath + "|" + sheetValue.name, 0),
                        IsExpanded = true
                    };
                    newNode.Parent.Add(tempNode);
                    tempNode.Children.Add(newNode);
                }
                else
                {
                    SheetNode newNode = new SheetNode()
                    {
                        Text = sheetValue.name,
                        SSheet = sheetValue,
                        Hash = (int)Hash.Int(sheetValue.TempFilePath + "|" + sheetValue.name, 0),
                        IsExpanded = true
                    };
                    newNode.Parent.Add(node);
                    node.Children.Add(newNode);
                }
            }
        }

        /// <summary>
        /// Метод, выделяющий чекбокс нод листов, записанных в переданном слепке
        /// </summary>
        /// <param name="prevSelected"> Список строк, в которых записаны пути на выделенные листы </param>
        /// <param name="sheet"> Лист с данными о чертеже </param>
        /// <param name="item"> Нода дерева </param>
        protected override void SetChekedSheetById(List<string> prevSelected, SSheet sheet, SheetNode item) => item.IsChecked = prevSelected.Exists(x => x.Equals(sheet.TempFilePath + "|" + sheet.name));
        
        /// <summary>
        /// Метод для получения листа по его уникальному идентификатору
        /// </summary>
        /// <param name="sheetCont"> Чайлд на чертеже </param>
        /// <param name="id"> Уникальный идентификатор нужного листа </param>
        /// <returns> Если функция успешно сработала, возвращает лист </returns>
        private SSheet GetSheetById (SheetContainer sheetCont, int id)
        {
            // Sheets of the current container are searched before any child container, so the
            // first match in depth order wins.
            foreach (var item in sheetCont.Sheets)
            {
                if (item == null) continue;
                if ((int)Hash.Int(item.TempFilePath + "|" + item.name, 0) == id)
                    return item;
            }

            foreach (SheetContainer item in sheetCont.Children)
            {
                if (item == null) continue;
                var tempSheet = GetSheetById(item, id);
                if (tempSheet != null)
                    return tempSheet;
            }

            return null;
        }

        /// <summary>
        /// Метод для поиска концевой ноды, содержащей листы, используя текущую ноду и путь к ней
        /// </summary>
        /// <param name="node"> Текущая нода </param>
        /// <param name="path"> Путь для сравнения </param>
        /// <returns> В случае успеха возвращает найденную ноду </returns>
        private SheetNode FindNodeWithSamePath(SheetNode node, string path)
        {
            // Only group nodes (no sheet) can match, so a sheet whose name equals the description
            // is never taken for its group.
            if(node.Text == path && node.SSheet == null)
                return node;

            if(node.Children != null)
            {
                foreach (var item in node.Children)
                {
                    var tempNode = FindNodeWithSamePath(item, path);
                    if(tempNode != null) 
                        return tempNode;
                }
            }

            return null;
        }
    }
}
