/*
 * Drawable with only a height and no view: creation, release and positioning do nothing and
 * IsViewExist is always true, so it just reserves vertical space.
 */
using UnityEngine;

namespace ui6
{
    public class PaddingPresenter : IDrawableCustomHeight
    {
        public bool IsViewExist => true;
        public bool isFiltered { get; set; }
        public float height { get; }

        public PaddingPresenter(float height)
        {
            this.height = height;
        }

        public void Create(Transform parent)
        {

        }

        public void Release()
        {

        }

        public void SetPosition(float x, float y)
        {

        }
    }
}
