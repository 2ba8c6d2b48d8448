/*
 * A fixed-height spacer entry for custom-height lists. It creates no view, only tracks a created
 * flag, and ignores positioning.
 */
using UnityEngine;

namespace ui6
{
    public class CommonDelimeterPresenter :IDrawableCustomHeight
    {
        public bool isFiltered{ 
            get; 
            set;
        }
        
        public bool IsViewExist { get; private set; }
        /// <summary>
        /// Set once in the constructor; this get-only property cannot change afterwards.
        /// </summary>
        public float height { get; }

        public CommonDelimeterPresenter(float height)
        {
            this.height = height;
        }

        public void Create(Transform parent) {
            IsViewExist = true;
        }

        public void SetPosition(float x, float y) {
        }

        public void Release() {
            IsViewExist = false;
        }
    }
}
