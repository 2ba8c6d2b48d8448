// Written from its callers (ColumnElement, ClashTestRowElement, ClashTestDataWrapper): one cell of a
// results/test table row that the row places, sizes and forwards clicks from.
using System;
using SelInspector;

namespace ClashDetection.ResultsPanel
{
    public interface IColumnElement
    {
        event Action OnClicked;
        event Action OnRightClicked;
        event Action OnDoubleClicked;
        void SetIsActive(bool value);
        void SetIsSelected(bool value);
        void SetPosition(float x);
        void SetWidth(float value);
        void SetMinWidth(int value);
        ButtonStateController GetButtonStateController();
    }
}
