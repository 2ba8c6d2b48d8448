/*
 * Filterable view contract: create under a parent Transform, set its position, then release it.
 */
using UnityEngine;

namespace ui6
{
    public interface IDrawable: IFilterable
    {
        void Create(Transform parent);

        bool IsViewExist { get; }

        void SetPosition(float x, float y);

        void Release();
    }
    
}
