/*
 * Exposes the toolbar's filters, chat, info and collapse/expand toggle buttons and the filter icon
 * as public fields.
 */
using ui6;
using UnityEngine;

public class IssueTrackerPanelsToolbar6 : MonoBehaviour {
    public ToggleButton6 FiltersButton;
    public FilterButton6 FilterButtonVisual;
    public ToggleButton6 ChatButton;
    public ToggleButton6 InfoButton;
    public ToggleButton6 CollapseExpandButton;
}
