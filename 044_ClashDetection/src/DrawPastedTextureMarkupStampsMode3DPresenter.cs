/*
 * Stamps-mode presenter whose members all do nothing: it shows no list, filters or UI, runs no
 * gesture system or navigation, and ignores input. It still reports itself as the 3D click handler
 * or blocker, while offering no Clicks3DHandler and keeping default margins.
 */
using input2;
using UnityEngine;

public class DrawPastedTextureMarkupStampsMode3DPresenter : EmptyGestureHandler2, IStampsMode3DPresenter
{
    private EventedProperty<RectOffsetStruct> marginsProp = new();
    IGetEventedProperty<RectOffsetStruct> IStampsMode3DPresenter.Margins => marginsProp;

    public void StartDragFromList(IStampDataForCreation newStamp) { }
    public void ProcessDragCancelled() { }
    public void Close() { }
    public bool IsListVisible => false;
    public bool IsFiltersVisible => false;
    public bool IsNavigationAllowed => false;
    public bool IsClick3DHandlerOrBlocker => true;
    public IClicks3DConnection Clicks3DHandler => null;
    public bool IsGestureSystemActive => false;
    public bool UIShouldBeVisible => false;
    public void Consume(IReusableData inputData) { }
    public void Fill(Input2Log log) { }
}
