/*
 * Concrete stamp presenter for StampType. It exposes its view and the stamp's category, reads both
 * marker presets straight from the stamp and takes its broken state from the stamp. The static
 * Create wraps the constructor.
 */
using vim;
using ui6;

public class StampTypePresenterSpecific : StampTypePresenter<StampType>, IManageStampListElement
{
    public StampTypeView GEtView()
    {
        return View;
    }
    public StampTypePresenterSpecific(StampTypePresenterCreateData<StampType> createData)
        : base(createData)
    {
    }

    public static StampTypePresenterSpecific Create(StampTypePresenterCreateData<StampType> createData)
    {
        return new StampTypePresenterSpecific(createData);
    }

    public StampsCategory GetCategory()
    {
        return stamp.category;
    }
    public override MarkerPreset TryGetCategoryData()
    {
        return stamp.vimCategoryData;
    }

    public override MarkerPreset TryGetStampData()
    {
        return stamp.vimStampData;
    }

    protected override bool CheckNeedShowBroken()
    {
        return stamp.IsBroken;
    }
}
