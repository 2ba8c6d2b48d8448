// Written from its callers: a sheet mode that tells the sheet view which margins its panels cover.
public interface ISheetViewMargins
{
    UnityEngine.RectOffset GetMargins();
}
