/*
 * Binds the generic stamp category presenter and its creation data to the general category types;
 * category data lookup logs an error and returns null.
 */
using UnityEngine;
using vim;

public class StampCategoryPresenterGeneral : StampCategoryPresenter<IGeneralCategoryData, StampTypePresenterGeneral, IStampDataForList>
{
    public StampCategoryPresenterGeneral(StampCategoryPresenterCreateDataGeneral createData) : base(createData)
    {
    }

    public override MarkerPreset TryGetCategoryData()
    {
        Debug.LogError("not implemented but possible");
        return null;
    }

}

public class StampCategoryPresenterCreateDataGeneral :
    StampCategoryPresenterCreateData<IGeneralCategoryData, StampTypePresenterGeneral, IStampDataForList>
{
    
}
