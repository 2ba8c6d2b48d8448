/*
 * Places the view by its container's anchored position and negates y, so a larger y moves it down.
 * Recycling leaves its parent unchanged.
 */
using UnityEngine;

namespace ui6 {
    [System.Serializable]
    public abstract class BaseView5 : BaseView {
        [SerializeField] protected RectTransform thisContainer;

        protected override bool ChangeParentOnRecycle { get { return false; } }

        public override void SetPosition(float x, float y) {
            thisContainer.anchoredPosition = new Vector2(x, -y);
        }
    }
    
}
