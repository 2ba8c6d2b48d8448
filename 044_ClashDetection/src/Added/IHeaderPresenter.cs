// Written from its callers: a resizable, draggable column header (the results and test panels' HeaderPresenter).
global using IHeaderPresenter = ClashDetection.IHeaderPresenter;
using UnityEngine;

namespace ClashDetection
{
    public interface IHeaderPresenter
    {
        float Width { get; }
        bool IsEnabled { get; set; }
        void Create(Transform parent);
        void Release();
        void SetPosition(float x);
        eHeaderDropSide GetDropSide(Vector2 pos);
    }
}
