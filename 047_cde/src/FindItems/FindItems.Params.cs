// Written from its callers (Panels3D.ApplyFindItemsParams, ModePanels3D.OpenData.findItemsParams,
// SceneScreenLogic): what opening the find-items window should do; the add and edit parts are
// FindItems.Context's AddConditionParam and EditConditionParam.
namespace FindItems
{
	public struct Params
	{
		public bool openOrExpand;
		public AddConditionParam? addCondition;
		public EditConditionParam? editCondition;
	}
}
