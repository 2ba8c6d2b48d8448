// Written from its callers: the eToggleIssueMode values they name.
global using eToggleIssueMode = ui.screens.eToggleIssueMode;

namespace ui.screens
{
    public enum eToggleIssueMode
    {
        All,
        Camera,
        Document,
        EDIT_MULTI_ISSUE,
        INDIVIDUAL,
        INFO,
        IssueTracker,
        Issues,
        List,
        List_Tickets,
        Markup,
        Mode2D,
        Mode3D,
        ModeMarkup,
        Nothing,
        Off,
        Pallet,
        Scene,
        SelectedItems,
        ShowAll,
        ShowSelected,
        _2D,
        all,
        currentSheet,
        gui,
        image,
        scene,
        scene3D,
        sheet,
        sheets2D,
    }
}
