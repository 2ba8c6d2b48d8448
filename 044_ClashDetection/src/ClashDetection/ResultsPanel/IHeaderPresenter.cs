// Written from its callers (IColumnHolder names it ClashDetection.ResultsPanel.IHeaderPresenter): a resizable, draggable column header (the results and test panels' HeaderPresenter).
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public interface IHeaderPresenter : IHeader
    {
        bool IsEnabled { get; set; }
        void Create(Transform parent);
        void Release();
        void SetPosition(float x);
        eHeaderDropSide GetDropSide(Vector2 pos);
    }
}
