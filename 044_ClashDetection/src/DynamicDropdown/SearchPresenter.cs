/*
 * Presents a search field bound to an EventedProperty<string>. While subscribed, each edit in the
 * filter view is copied into the property, and the presenter records whether the field was emptied
 * by a Unity cancel. Unsubscribing clears both the view and the property. ResetSearch lets Esc
 * handling clear the cancel flag and the text.
 */
using JetBrains.Annotations;

namespace DynamicDropdown
{
    public class SearchPresenter : DynamicElementPresenter<SearchView>, ISearchPresenter
    {
        public IEventedProperty<string> SearchValue => searchValue;
        /// <summary>
        /// This reads false whenever IsViewExist is false, so a leftover cancel flag has no effect
        /// once the view is gone.
        /// </summary>
        public bool WasCanceledByUnity => IsViewExist && isUnityCancel;

        private bool isUnityCancel;
        private readonly int characterLimit;
        private readonly EventedProperty<string> searchValue;
        
        public SearchPresenter(SearchView prefab, EventedProperty<string> searchValue, int characterLimit = 0) : base(prefab, prefab.Height)
        {
            this.searchValue = searchValue;
            this.characterLimit = characterLimit;
        }

        public void ResetSearch()
        {
            isUnityCancel = false;
            searchValue.Value = string.Empty;
        }
        
        protected override void RefreshView()
        {
            View.SimpleFilterView.Focus();
        }

        protected override void SubscribeForView()
        {
            View.SimpleFilterView.ValueSilent = searchValue.Value;
            View.SimpleFilterView.CharacterLimit = characterLimit;
            View.SimpleFilterView.OnFilterValueChanged += ChangeValueHandler;
        }
        
        protected override void UnsubscribeFromView()
        {
            // The chained assignment clears the property first and then writes the same empty
            // string into the view silently.
            View.SimpleFilterView.ValueSilent = searchValue.Value = string.Empty;
            View.SimpleFilterView.OnFilterValueChanged -= ChangeValueHandler;
        }
        
        private void ChangeValueHandler()
        {
            // The flag is true only when the new value is empty and the view reports a Unity
            // cancel.
            isUnityCancel = string.IsNullOrEmpty(View.SimpleFilterView.Value) && View.SimpleFilterView.WasCanceledByUnity;
            
            searchValue.Value = View.SimpleFilterView.Value;
        }
    }
}
