/*
 * Contracts for info panel fields. A field supplies typed data through IDataProvider and attaches
 * a view controller that shows it. An editable field attaches an editor controller, which opens
 * with a title, the data and a source RectTransform. Variance runs in two directions: fields and
 * providers are covariant in their data type, and view and editor controllers are contravariant.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui6;



namespace info;

public interface IInfoFieldView
{
    string FieldName { set; }
    void SetVisible(bool visible);
    void Clear();
}

public interface IAccessChecker
{
	bool HasAccess();
}

public interface IFieldViewController
{
    void Clear();
}

public interface ICommonInfoField
{
    string GetFieldName();
    void RefreshData();
}

/// <summary>
/// AttachView takes a contravariant controller, and that input position is what allows this
/// interface to stay covariant in TData.
/// </summary>
public interface ICommonInfoField<out TData> : ICommonInfoField, IDataProvider<TData>
{
    void AttachView(IFieldViewController<TData> view);
}

/// <summary>
/// Because TData is contravariant, a controller for a base data type can be attached to a field of
/// a derived type.
/// </summary>
public interface IFieldViewController<in TData> : IFieldViewController
{
    void SetField(ICommonInfoField<TData> field);
}

/// <summary>
/// OnDataChanged is declared nullable, so raising it needs a null check; HasData is read alongside
/// GetData.
/// </summary>
public interface IDataProvider<out TData>
{
    event Action? OnDataChanged;
    bool HasData { get; }
    TData GetData();
}

public interface IFieldEditorController
{
    bool IsOpen { get; }

    void Hide();
}

/// <summary>
/// OpenEdit uses the source RectTransform as the editor's reference placement.
/// </summary>
public interface IFieldEditorController<in TEditData> : IFieldEditorController
{
    void OpenEdit(string title, TEditData data, RectTransform sourceTransform);
}

public interface IFieldEditor
{
    string Title { set; }
    void ToggleVisible(bool visible);

    void Clear();
}

public interface IEditInfoField<out TEditData>
{
    void AttachEditor(IFieldEditorController<TEditData> editor);
}

/// <summary>
/// Clash lookups: GetClashIDs maps an index to a nullable ClashPair, which the new and old item
/// getters then take. Colors returns two Color32 values through out parameters.
/// </summary>
public interface IHasClashInfo
{
    vim.Marker.RClashItem GetNewClashItem(ClashPair? clashId);

    vim.Marker.ClashItem GetOldClashItem(ClashPair? clashId);

    ClashPair? GetClashIDs(int indx);

    HashSet<ClashId5> DetermineClashRedIds();

    ClashHelperShared.Status GetOldClashStatusData(vim.Marker.ClashItem clashItem);

    void Colors(out Color32 colorA, out Color32 colorB);
}

/// <summary>
/// The delimiter gives two heights, with and without a text label, and Refresh receives the chosen
/// height together with the label flag.
/// </summary>
public interface IDelimiterView : IViewPrefab
{
    float HeightWithoutText { get; }
    float HeightWithText { get; }

    void Refresh(string text, bool labelVisible, float height);
}

/// <summary>
/// Adds an issue-specific access check to the parameterless one inherited from IAccessChecker.
/// </summary>
public interface IIssueFieldAccessChecker : IAccessChecker
{
	bool HasAccess(MarkerComponent issue);
}
