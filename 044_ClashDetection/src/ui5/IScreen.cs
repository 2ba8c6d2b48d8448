/*
 * Tab screen lifecycle callbacks for appearing and disappearing, plus an interface for a
 * struct-typed Id.
 */
using UnityEngine;

namespace ui5
{
    public interface ITabScreen
    {
        RectTransform Holder { get; }

        void ViewWillAppear();
        void ViewDidAppear();

        void ViewWillDisappear();
        void ViewDidDisappear();

        void ResetModel();
    }

    public interface IUnique<T> where T : struct
    {
        T Id { get; }
    }
}
