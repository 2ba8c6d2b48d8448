// Written from its callers: told when the sheet under the markups has moved or zoomed.
public interface ISheetPositionReciever
{
    void OnSheetPositionUpdated();
}
