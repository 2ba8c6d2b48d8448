// Written from its callers: the eToggleIssueMode values they name.
// ToggleIssueModes keys its three toggles as Issues, Pallet and Nothing; the other files name the
// same modes in their own way, so those names share the mode's value:
//   Issues (2D toggle, sheet): Document, sheet, INFO, Mode2D, IssueTracker, gui, _2D, All, all.
//   Pallet (3D toggle, camera): Camera, scene, Mode3D, Scene, scene3D.
//   Nothing (image toggle, markup; the starting mode): image, Markup, ModeMarkup, sheets2D,
//   List_Tickets, List, currentSheet.
// The other names reach none of the toggles and keep values of their own.
global using eToggleIssueMode = ui.screens.eToggleIssueMode;

namespace ui.screens
{
    public enum eToggleIssueMode
    {
        Issues,
        Pallet,
        Nothing,

        Document = Issues,
        sheet = Issues,
        INFO = Issues,
        Mode2D = Issues,
        IssueTracker = Issues,
        gui = Issues,
        _2D = Issues,
        All = Issues,
        all = Issues,

        Camera = Pallet,
        scene = Pallet,
        Mode3D = Pallet,
        Scene = Pallet,
        scene3D = Pallet,

        image = Nothing,
        Markup = Nothing,
        ModeMarkup = Nothing,
        sheets2D = Nothing,
        List_Tickets = Nothing,
        List = Nothing,
        currentSheet = Nothing,

        EDIT_MULTI_ISSUE,
        INDIVIDUAL,
        Off,
        SelectedItems,
        ShowAll,
        ShowSelected,
    }
}
