/*
 * Combo box whose expand button is a ToggleButton whose state follows Expanded and whose title
 * shows the selection. Its title is rebuilt on each refresh and on language change, and it can
 * optionally mirror Expanded into a visibility observer.
 */
using System;
using Localization;
using UnityEngine;
using aux;

namespace ui.common
{
    public class ExpandableComboBox : ComboBox
    {
        [SerializeField] bool disableUi5ClicksOnExpand;
        [SerializeField] bool updateExpandButton = true;

        /// <summary>
        /// Null when the expand button is not a ToggleButton, and the handlers below would then
        /// fail, so the button must be one.
        /// </summary>
        public ToggleButton ToggleButon => expandButton as ToggleButton;

        protected override void Start()
        {
            base.Start();

            // State 1 means expanded and 0 collapsed.
            OnExpandedChanged += (expanded) => ToggleButon.CurrentState = (expanded ? 1 : 0);

            if (disableUi5ClicksOnExpand)
            {
                // Registers a property with the visibility observer and keeps it equal to
                // Expanded.
                var expandedProp = new EventedProperty<bool>(false);
                IGUIMsg_VisibilityObserver.RegisterS(expandedProp);

                OnExpandedChanged += (expanded) => expandedProp.Value = expanded;
            }

            LocalizationImpl.Instance.OnLanguageWasChanged += UpdateExpandButton;

            FireRefreshRequest();
        }

        void OnDestroy()
        {
            LocalizationImpl.Instance.OnLanguageWasChanged -= UpdateExpandButton;
        }

        Func<string> noneSelectedStringProvider;
        public void SetNoneSelectedStringProvider(Func<string> provider)
        {
            noneSelectedStringProvider = provider;
            FireRefreshRequest();
        }
        
        private void UpdateExpandButton()
        {
            if (updateExpandButton)
            {
                var selectedItem = Items.SelectedItemView;
                // Falls back from the selected title to the provider's text and then to an empty
                // string.
                ToggleButon.Title = selectedItem?.Title
                    ?? (noneSelectedStringProvider?.Invoke()) ?? string.Empty;
            }
            ToggleButon.CurrentState = Expanded ? 1 : 0;
        }

        protected override void Refresh()
        {
            base.Refresh();
            UpdateExpandButton();
        }
    }
}
