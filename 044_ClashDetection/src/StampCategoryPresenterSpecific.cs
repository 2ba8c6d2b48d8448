/*
 * Concrete category presenter for StampsCategory and StampType entries. It exposes the category,
 * the category's marker preset and the presets of its multi-selected stamps, and it takes its
 * broken state from the category.
 */
using System.Collections.Generic;
using UnityEngine;
using vim;
using ui6;

public class StampCategoryPresenterSpecific : StampCategoryPresenter<StampsCategory, StampTypePresenterSpecific, StampType>, IManageStampListElement
{
    public StampCategoryPresenterSpecific(StampCategoryPresenterCreateDataSpecific createData)
        : base(createData)
    {

    }

    public StampsCategory GetCategory()
    {
        return category;
    }

    public override MarkerPreset TryGetCategoryData()
    {
        return category.TryGetVimData();
    }

    //Stamps
    public List<MarkerPreset> GetMultiSelectedStamps()
    {
        // Keeps only the stamp presenters flagged as multi-selected and returns their marker
        // presets in list order.
        return stampPresenters.FindAll(st => st.IsMultiSelected).ConvertAll(st2 => st2.stamp.vimStampData);
    }

    protected override bool CheckNeedShowBroken()
    {
        return category.IsBroken;
    }
}
