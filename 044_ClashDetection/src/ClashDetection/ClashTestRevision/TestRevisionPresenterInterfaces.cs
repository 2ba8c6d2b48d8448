using System.Collections.Generic;
using ClashDetection.ClashTestRevision;
using UnityEngine;

namespace ClashDetection.ClashTestRevision
{
    /// <summary>
    /// Copying this struct copies only the list reference, so every copy shares the same header
    /// list.
    /// </summary>
    public struct Context
    {
        public List<HeaderPresenter> Headers;
        public Transform AddViewParent;
    }

    internal interface IHasWidthAndPosition
    {
        void SetWidth(float w);
        void SetPosition(float x);
    }
}
