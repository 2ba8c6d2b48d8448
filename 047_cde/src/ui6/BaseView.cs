/*
 * Base class for pooled views. It implements IViewPrefab with empty spawn and release hooks and
 * hands its own GameObject back to ElementsPool on recycle. Each subclass decides whether the
 * object is reparented.
 */
using UnityEngine;
using Common;

namespace ui6
{
    public abstract class BaseView : MonoBehaviour, IViewPrefab
    {
        protected abstract bool ChangeParentOnRecycle { get; }

        #region Interface
        
        public GameObject GAME_OBJ
        {
            get { return gameObject; }
        }

        public virtual void AfterSpawn() { }
        public virtual void BeforeRelease() { }
        public virtual void CallRecycle() {
            ElementsPool.Release(GAME_OBJ, ChangeParentOnRecycle);
        }

        public abstract void SetPosition(float x, float y);

        #endregion
    }
}
