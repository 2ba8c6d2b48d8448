/*
 * Binds the generic stamp type presenter to list stamp data. Both marker-preset lookups log an
 * error and return null. IsUnderMouse is false while no view exists and otherwise asks the view.
 */
using UnityEngine;
using ui.common;
using vim;
using Vector2 = UnityEngine.Vector2;

public class StampTypePresenterGeneral : StampTypePresenter<IStampDataForList>
{
    public StampTypePresenterGeneral(StampTypePresenterCreateData<IStampDataForList> createData) : base(createData)
    {
    }

    public override MarkerPreset TryGetCategoryData()
    {
        Debug.LogError("not implemented but possible");
        return null;
    }

    public override MarkerPreset TryGetStampData()
    {
        Debug.LogError("not implemented but possible");
        return null;
    }

    public bool IsUnderMouse(Vector2 mousePos)
    {
        return IsViewExist && View.IsUnderMouse(mousePos);
    }
}
