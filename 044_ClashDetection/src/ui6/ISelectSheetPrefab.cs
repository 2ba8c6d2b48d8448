/*
 * Sheet selection data with a settable sheet, and a prefab raising click and double-click,
 * refreshed with data and highlight state.
 */
using System;

namespace ui6
{
    public interface ISelectSheetData : IGotNameAdvanced
    {
        ralveto.Project.Sheet Sheet { get; set; }
    }

    public interface ISelectSheetPrefab<DATA> : IViewPrefab
    {
        event Action OnClick;
        event Action OnDoubleClick;

        void Refresh(DATA data, bool highlighted);
    }
}
