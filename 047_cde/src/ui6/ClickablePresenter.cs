/*
 * Base presenter for a clickable view that holds a data item and a fixed row height, and relays
 * the view's OnClick through its own OnClick event.
 */
namespace ui6
{
    public abstract class ClickablePresenter<VIEW, DATA>: Presenter<VIEW>, IDrawableCustomHeight, IClickable 
        where VIEW : class, IClickable, IViewPrefab
    {
        public DATA data { get; protected set; }
        
        public float height { get; private set; }

        public event System.Action OnClick;

        public ClickablePresenter(DATA data, VIEW prefab, float height): base(prefab)
        {
            this.data = data;
            this.height = height;
        }

        /// <summary>
        /// Attaches the relay; UnsubscribeFromView removes the same handler, so the two overrides
        /// must stay paired.
        /// </summary>
        protected override void SubscribeForView()
        {
            View.OnClick +=View_OnClick ;
        }

        protected override void UnsubscribeFromView()
        {
            View.OnClick -= View_OnClick;
        }
        
        /// <summary>
        /// Relay, so listeners attach to the presenter rather than to the view object.
        /// </summary>
        void View_OnClick()
        {
            OnClick?.Invoke();
        }
    }
}
