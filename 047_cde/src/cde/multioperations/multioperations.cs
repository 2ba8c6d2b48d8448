/*
 * Contracts for operations that act on several selected CDE items. A data provider reports the
 * current operation type, the selection texts and per-item state. A loader accepts each backend's
 * native item type, and an API starts each kind of operation.
 */
namespace cde.multioperations;

using System;
using System.Collections.Generic;

public interface IMultiOperationDataProvider
{
    MultiOperationType CurrentOperationType { get; }

    string GetCurrentSelectionText();
    string GetCurrentOperationDescriptionText();
    bool CheckCurrentSelectionIsEmpty();

    bool IsItemSelectable(BaseMultiOperationItem item);
    bool IsItemInteractable(BaseMultiOperationItem item);
    bool IsItemSelected(BaseMultiOperationItem item);
}

/// <summary>
/// One Load overload for each backend's native file or item type.
/// </summary>
public interface IMultiOperationFileLoader
{
    void Load(amazon.lib.CDE.Asite.Item item);
    void Load(amazon.lib.Box.ItemShort fileItem);
    void Load(amazon.lib.Procore.File procoreFile);
    void Load(amazon.lib.Forge.ItemInfo forgeFile);
    void Load(amazon.lib.CDE.SharePoint.SPFile file);
}

public interface IMultiOperationsAPI
{
    void StartAttachOperation(Action<List<issue.VimCdeLinkData>> onAttach, Action onAbort);
    void StartMAOOperation();
    void StartExportOperation();
    /// <summary>
    /// The To2D operation takes a stat action, a target sheet and the target path as a list of
    /// segments.
    /// </summary>
    void StartToSheet2DOperation(vim.StatActionType stat, ralveto.Project.Sheet targetSheet, List<string> targetPath);
}

/// <summary>
/// None is zero; the other four pair by name with the Start methods of IMultiOperationsAPI.
/// </summary>
public enum MultiOperationType
{
    None,
    Attach,
    Export,
    MAO,
    To2D,
}
