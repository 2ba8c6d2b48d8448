/*
 * Extension helpers for the sheet window. They detect whether export parameters use a sheet set,
 * turn a Revit parameter into a SheetCategoryValue, label a sheet as number plus name, and rebuild
 * a SheetInfo selection list from stored export parameters. UiSheet wraps a ViewSheet for WPF
 * binding and raises PropertyChanged when its selection flag changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using PellaTia;
using GarveNia.SheetWindow.Info;
using vim;
using vimexp;
using TreeViewItem = System.Windows.Controls.TreeViewItem;

namespace GarveNia.SheetWindow;

public static class Extension
{
    public static bool IsSheetSetUsed(this ExportParams exportParams)
    {
        return exportParams.sheetGroup is { IsSheetSet: true };
    }

    /// <summary>
    /// A null or valueless parameter becomes None, as does any storage type other than string,
    /// Yes/No or integer. Yes/No becomes localized text, so it sorts as a string, not as 0 or 1.
    /// </summary>
    public static SheetCategoryValue GetSheetCategoryValue(this Parameter param)
    {
        if (param == null)
        {
            return SheetCategoryValue.None;
        }

        if (!param.HasValue)
        {
            return SheetCategoryValue.None;
        }

        if (param.StorageType == StorageType.String)
        {
            return new SheetCategoryValue(param.AsString());
        }

        var i = param.Definition.GetDataType();
        if (i == SpecTypeId.Boolean.YesNo)
        {
            return new SheetCategoryValue(param.AsInteger() != 0 ? Resources.Yes : Resources.No);
        }

        if (i == SpecTypeId.Int.Integer)
        {
            return new SheetCategoryValue(param.AsInteger());
        }

        return SheetCategoryValue.None;
    }

    public static string UIName(this ViewSheet sheet)
    {
        return sheet.SheetNumber + " - " + sheet.Name;
    }

    /// <summary>
    /// Clears the list first. For each sheet id at index i, the doc index at i is looked up in
    /// docs_sheets to get the document name. A missing index falls back to 0, and a doc index past
    /// docs_sheets gives a null name.
    /// </summary>
    internal static void FillTreeSelection(this ExportParams exportParams, List<SheetInfo> treeSelection)
    {
        treeSelection.Clear();
        for (var i = 0; i < exportParams.int_sheets.Count; i++)
        {
            var id = exportParams.int_sheets_doc_id.ElementAtOrDefault<int>(i);
            treeSelection.Add(new SheetInfo(exportParams.int_sheets[i],exportParams.docs_sheets.ElementAtOrDefault<string>(id)));
        }
    }
}

class UiSheet : System.ComponentModel.INotifyPropertyChanged
{
    public Autodesk.Revit.DB.ViewSheet Sheet { get; set; }
    public string Name => Sheet.UIName();
    bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Skips the event when the value is unchanged, so bound controls are not refreshed for
            // no change.
            if (_isSelected == value) return;
            _isSelected = value;
            NotifyPropertyChanged();
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the caller's name, here "IsSelected".
    /// </summary>
    void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    public string DocName => Sheet.Document.GetDocName();
}
