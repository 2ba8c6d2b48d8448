/*
 * Holds the scene references for the manage custom properties window: canvas, list builder, row
 * prefab, context menu, main checkbox, search field, column headers with their sort arrows,
 * toolbar buttons and the selection label. It contains no logic.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;

#nullable enable
public class ManageCustomPropertiesViewer : MonoBehaviour
{
    public Canvas canvas;
    public CustomHeightListBuilder5 listBuilder;
    public Button CloseBtn;
    public ManageCustomPropertiesRowElement rowElementPrefab;
    public AppProfiler.Dropdown ContextMenu;
    public MultiStateButton6 MainCheckbox;
    public InputField SearchInputField;

    [Header("Headers")]
    [Space]
    public Button CategoryHeaderButton;
    public Button PropertyHeaderButton;
    public ManageCustomPropertiesColumn CategoryHeader;
    public ManageCustomPropertiesColumn PropertyHeader;
    public ManageCustomPropertiesColumn TypeHeader;
    public ManageCustomPropertiesColumn LiveObjectsHeader;
    public ManageCustomPropertiesColumn DeletedObjectsHeader;

    public GestureSystem gestureSystem;
    /// <summary>
    /// The arrow objects come in down and up pairs for the category and property columns, one pair
    /// per sortable header button.
    /// </summary>
    public GameObject CategoryArrowDown;
    public GameObject CategoryArrowUp;
    public GameObject PropertyArrowDown;
    public GameObject PropertyArrowUp;

    [Header("Toolbar")]
    [Space]
    public Button BtnAddProp;
    public Button BtnRename;
    public Button BtnDelete;

    [Header("Bottom")]
    [Space]
    public Text selectedOfLabel;
}
