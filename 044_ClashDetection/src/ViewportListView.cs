/*
 * Holds inspector-assigned references for the viewport list panel: its canvas, list builder, row
 * prefab, close areas and toolbar buttons.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class ViewportListView : MonoBehaviour
{
	public Canvas Canvas;

	public Button ButtonClose;

	public CustomHeightListBuilder5 ListBuilder;

	public ViewportListElement ViewportElementPrefab;

	public Button ClickNowhereArea;

	[Header("Toolbar")]
	public Button ButtonAddNew;

	public Button ButtonSetScale;

	public Button ButtonApplyTo;

	public Button ButtonRename;

	public Button ButtonRemove;
}
