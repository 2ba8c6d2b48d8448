using aux;
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search;

namespace FindItems
{
    /// <summary>
    /// v2.1
    /// The ui for the search set condition
    /// <br/>
    /// This element has a single responsibility, to <see cref="SearchSetCondition"/> via a search set id and to display
    /// the name of the corresponding search set.	  
    /// </summary>
    public class SearchSetConditionView : BaseConditionView<FindItemsSettingsDropdown>
    {
        [SerializeField] private float height;
        [SerializeField] private Button testSelectionBtn;
        [SerializeField] private ZText searchSetTitleLabel;
        [SerializeField] private RectTransform warningContainer;
        [SerializeField] private StaticTooltip warningTooltip;

        public event Action OnTestSelectionClick;
        
        public float Height => height;

        public override void Init()
        {
            base.Init();
            // The listener is added in Init, so Init must run only once per instance.
            testSelectionBtn.onClick.AddListener(TestSelectionBtn_OnClick);
        }

        ///<summary>
        /// This function is called when refreshing this ui element.
        /// <br/>
        /// Where we refresh the ui by specifying the name of the selected search set
        /// </summary>
        /// <param name="searchSetTitle"> The name of the selected search set </param>
        public void Refresh(string searchSetTitle, string warningCaption = null)
        {
            searchSetTitleLabel.text = searchSetTitle;
            // A null or empty caption hides the warning. The tooltip text is still set, so no
            // earlier warning text remains.
            bool hasWarning = !string.IsNullOrEmpty(warningCaption);
            warningContainer.gameObject.SetActive(hasWarning);
            warningTooltip.SetText(warningCaption);
        }

        private void TestSelectionBtn_OnClick()
        {
            OnTestSelectionClick?.Invoke();
        }
    }
}
