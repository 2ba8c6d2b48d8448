/*
 * Base for pooled views built on an iGUI element. The serialized container is enabled after the
 * base AfterSpawn and disabled before the base BeforeRelease. SetPosition writes straight into the
 * container's position, and ChangeParentOnRecycle is reported true.
 */
using iGUI;
using UnityEngine;

namespace ui6 {
    [System.Serializable]
    public abstract class BaseViewIGUI: BaseView {
     
        
        [SerializeField] protected iGUIElement thisContainer; 
        protected override bool ChangeParentOnRecycle => true;

        
        public override void AfterSpawn() {
            base.AfterSpawn();
            thisContainer.setEnabled(true);
        }

        public override void BeforeRelease() {
            thisContainer.setEnabled(false);
            base.BeforeRelease();
        }

        public override void SetPosition(float x, float y) {
            thisContainer.positionAndSize.position = new Vector2(x, y);
        }
    }
}
