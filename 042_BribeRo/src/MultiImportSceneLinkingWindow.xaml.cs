/*
 * Shows a grid in which each import file is mapped to a CAD, and hands the result back as a Task.
 * ShowWindow binds the grid to the caller's mapping list, shows the window without blocking and
 * returns the task. OK records one statistic per row and completes the task with the list. Cancel,
 * closing the window or cancelling the token completes it with null. Whenever a row's choice
 * changes, UpdateAvailableCads recomputes every row's choices so that a CAD taken by one row drops
 * out of the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using amazon.lib;
using vim;
using vim.Rpc;
using BribeRo.Tabs;

namespace BribeRo;

public partial class MultiImportSceneLinkingWindow
{
    /// <summary>
    /// Completed exactly once: with the mapping on OK, or with null on any other way out.
    /// </summary>
    private TaskCompletionSource<List<ImportFileMappingItem>> _tcs;

    public MultiImportSceneLinkingWindow()
    {
        InitializeComponent();
        // Once the table has loaded, every column gets one star of width, so the columns share the
        // table width evenly.
        MappingTable.Loaded += SetDefaultWidth;
    }

    /// <summary>
    /// Ten sample rows built afresh on each access, including repeated paths.
    /// </summary>
    public static List<ImportFileMappingItem> DebugData => new()
    {
        new(new Model() { Path = @"C:\projects\house1.ifc" }),
        new(new Model() { Path = @"C:\projects\house2.ifc" }),
        new(new Model() { Path = @"C:\projects\house3.ifc" }),
        new(new Model() { Path = @"C:\projects\house4.ifc" }),
        new(new Model() { Path = @"C:\projects\house5.ifc" }),
        new(new Model() { Path = @"C:\projects\house2.ifc" }),
        new(new Model() { Path = @"C:\projects\base\terra.ifc" }),
        new(new Model() { Path = @"C:\projects\house3.ifc" }),
        new(new Model() { Path = @"C:\projects\house4.ifc" }),
        new(new Model() { Path = @"C:\projects\house5.ifc" }),
    };

    private List<MappedCad> CadList { get; set; }
    private List<ImportFileMappingItem> FileToCadMapping { get; set; }

    public Task<List<ImportFileMappingItem>> ShowWindow(List<MappedCad> cadList,
        List<ImportFileMappingItem> filesToCadsMapping,
        CancellationToken cancellationToken)
    {
        _tcs = new TaskCompletionSource<List<ImportFileMappingItem>>();
        // The token callback can run off the UI thread, so Close is queued on the window's
        // dispatcher; the Closed handler then completes the task with null.
        cancellationToken.Register(() => Dispatcher.BeginInvoke(new Action(Close)));

        SignButton.updateProperties();

        CadList = cadList;
        FileToCadMapping = filesToCadsMapping;
        // The grid is bound to the caller's own list, so edits made in the grid change the items
        // that OK returns.
        MappingTable.ItemsSource = FileToCadMapping;
        Show();
        // Returns before the user answers; awaiting the task waits for OK, Cancel, a close or
        // token cancellation.
        return _tcs.Task;
    }

    private void SetDefaultWidth(object source, EventArgs e)
    {
        foreach (var column in MappingTable.Columns)
        {
            column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        }
    }

    private void Ok_OnClick(object sender, RoutedEventArgs e)
    {
        Hide();

        foreach (var mapping in FileToCadMapping)
        {
            // Rows with no mapped CAD, or whose mapping has a null Cad, count as creating a new
            // CAD; all other rows count as reusing an existing one.
            amazon.lib.Statistic.Add(
                mapping.MappedCad?.Cad == null
                    ? StatActionType.ImportFilesCreateNewCad
                    : StatActionType.ImportFilesUseExistingCad
            );
        }

        _tcs?.TrySetResult(FileToCadMapping);
        // Clearing the source before Close makes the Closed handler's CancelLinking do nothing, so
        // the result stays the mapping.
        _tcs = null;
        Close();
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
        // Close already raises Closed, which completes the task with null, so this second call
        // finds the task done and TrySetResult has no effect.
        CancelLinking();
    }

    private void MultiImportSceneLinkingWindow_OnClosed(object sender, EventArgs e)
    {
        CancelLinking();
    }

    private void CancelLinking()
    {
        _tcs?.TrySetResult(null);
    }

    private void ScenesComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // One row's choice changes which CADs the other rows may take, so every row's list is
        // recomputed.
        UpdateAvailableCads(FileToCadMapping, CadList);
    }

    /// <summary>
    /// A CAD is offered to a row if its entry or its Cad is null, if it is the row's current
    /// mapping, or if it matches the row's CAD type and no row maps it yet. For example, with
    /// same-type CADs A and B, row 1 mapped to A and row 2 unmapped, row 2 is offered B but not A,
    /// while row 1 keeps A and is also offered B.
    /// </summary>
    internal static void UpdateAvailableCads(List<ImportFileMappingItem> fileToCadMapping, List<MappedCad> cadList)
    {
        foreach (var item in fileToCadMapping)
        {
            item.AvailableCads = cadList.Where(
                mapped => mapped?.Cad == null || ReferenceEquals(mapped, item.MappedCad) ||
                          mapped.Cad.IsSameCadType(item.AppId, item.FilePath) &&
                          fileToCadMapping.All(entry => !ReferenceEquals(entry.MappedCad, mapped)));
        }
    }
}
