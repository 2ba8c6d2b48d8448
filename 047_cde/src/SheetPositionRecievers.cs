/*
 * Holds receivers that are notified when the sheet position updates. Adding ignores duplicates,
 * and removing an absent receiver does nothing.
 */
using System.Collections.Generic;

public class SheetPositionRecievers
{ 
    protected List<ISheetPositionReciever> sheetControls = new List<ISheetPositionReciever>();

    public void AddMarkupContainer(ISheetPositionReciever _mupContainer)
    {
        if(!sheetControls.Contains(_mupContainer))
            sheetControls.Add(_mupContainer);
    }

    public void PopMarkupContainer(ISheetPositionReciever _mupContainer)
    {
        sheetControls.Remove(_mupContainer);
    }

    public void CallSheetPositionUpdated()
    {
        // Iterating backwards lets a receiver remove itself during its callback without the
        // remaining receivers being skipped.
        for (int i = sheetControls.Count - 1; i >= 0; i--)
        {
            sheetControls[i].OnSheetPositionUpdated();
        }
    }
    
}
