// Written from its callers (Panels3D.ApplyFindItemsParams, ModePanels3D.OpenData, SceneScreenLogic):
// how the Find Items panel is opened: whether to open or expand it, and an optional condition to add
// to a group or to put in place of a condition presenter.
namespace FindItems
{
    public struct Params
    {
        public bool openOrExpand;
        public AddConditionParam? addCondition;
        public EditConditionParam? editCondition;
    }
}
