/*
 * Row presenter for one clash state in a dropdown list: the caption is the data helper's filter
 * caption for that state, and a refresh passes the state itself to the view along with caption,
 * selection and toggle.
 */
using System.Diagnostics.CodeAnalysis;
using aux;
using ui6;

namespace ClashDetection.ResultsPanel;

public class ClashingStateItemPresenter : ListItemPresenter6<ClashingStateDropdownItem, eClashState>
{
    public ClashingStateItemPresenter(int orderInGroup, ClashingStateDropdownItem prefab, eClashState data)
        :base(prefab, data, orderInGroup.ToString(), -1){}

    protected override string GetCaption()
    {
        return ClashDetectionDataHelper.GetFilterCaption(data);
    }

    protected override void RefreshView()
    {
        if (View != null)
        {
            View.Refresh(data, Caption, IsSelected, IsToggled);
        }
    }
}
