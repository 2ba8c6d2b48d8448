/*
 * Three UI contracts for stamp management: the regular UI has a common-toolbar toggle and an info
 * panel, the select UI has apply and cancel controls plus two texts, and the add-default UI has a
 * no-stamps panel. One class can implement both toolbar toggles with a single method.
 */
using info;
using UnityEngine;
using UnityEngine.UI;

public interface IManageStampRegularUI
{
    void ToggleCommonToolbarVisible(bool visible);
    ManageStampsInfoController6 infoPanel { get; }
}

public interface IManageStampSelectUI
{
    GameObject  toolbarApplyMode  { get; }
    Button      applyMode         { get; }
    Button      cancelMode        { get; }
    GameObject  selectPanel       { get; }
    Text        selectedText1     { get; }
    Text        selectedText2     { get; }
}

public interface IManageStampAddDefaultUI
{
    AddDefaultStampPanels noStampsPanel { get; }
    void ToggleCommonToolbarVisible(bool visible);
}
