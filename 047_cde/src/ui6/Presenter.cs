using UnityEngine;

namespace ui6
{
    /// <summary>
    /// Presenter of one pooled view. The state lives in the presenter; the view is spawned from the
    /// prefab in Create (then InitializeView, SubscribeForView and RefreshView run) and goes back to the pool in
    /// Release (after UnsubscribeFromView).
    /// </summary>
    public abstract class Presenter<VIEW> : IDrawable where VIEW : class, IViewPrefab
    {
        protected readonly VIEW prefab;

        public VIEW View { get; protected set; }

        public bool IsViewExist => View != null;

        public bool isFiltered { get; set; }

        protected Presenter(VIEW prefab)
        {
            this.prefab = prefab;
        }

        public void Create(Transform parent)
        {
            if (View == null)
            {
                View = Spawn(prefab.GAME_OBJ, parent).GetComponent<VIEW>();
                View.AfterSpawn();
                InitializeView();
                SubscribeForView();
            }
            RefreshView();
        }

        public void SetPosition(float x, float y)
        {
            View?.SetPosition(x, y);
        }

        public virtual void Release()
        {
            if (View == null)
                return;
            UnsubscribeFromView();
            View.BeforeRelease();
            View.CallRecycle();
            View = null;
        }

        // Where the view's game object comes from; DynamicDropdown's elements take theirs from ObjectPool.
        protected virtual GameObject Spawn(GameObject gameObject, Transform root) => ElementsPool.Spawn(gameObject, root);

        // Once per spawned view, before the subscriptions (e.g. its height).
        protected virtual void InitializeView() { }

        protected virtual void SubscribeForView() { }

        protected virtual void UnsubscribeFromView() { }

        protected virtual void RefreshView() { }
    }
}
