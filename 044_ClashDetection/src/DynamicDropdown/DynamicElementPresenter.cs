/*
 * Base presenter for dropdown elements that report a height for custom-height layout and spawn
 * their view through ObjectPool. The height is a settable property that can be passed to the
 * constructor, and the view subscription hooks are empty, so subclasses override only what they
 * need.
 */
using UnityEngine;
using ui6;

namespace DynamicDropdown
{
    public abstract class DynamicElementPresenter<TPrefab> : Presenter<TPrefab>
                                                              , IDrawableCustomHeight
                                                              , IFilterable
                                                              , IHasHeight
        where TPrefab : class, IViewPrefab
    {
        public float height { get; set; }
        
        protected DynamicElementPresenter(TPrefab prefab, float height) 
        : this(prefab) => this.height = height;

        protected DynamicElementPresenter(TPrefab prefab) : base(prefab) {}

        protected override void SubscribeForView() {}

        protected override void UnsubscribeFromView() {}

        protected override GameObject Spawn(GameObject gameObject, Transform root) => ObjectPool.Spawn(gameObject, root);
    }
}
