/*
 * Shows an issue's priority as an icon and a localized name on top of the multi-mode base view. A
 * non-null priorityEnum puts the view in edit mode and stores the value. It is kept so
 * RefreshLocale can relabel it whenever the language changes, and the view subscribes to language
 * changes in Awake and unsubscribes in OnDestroy.
 */
using vim;
using aux;
using UnityEngine;
using Localization;
using UnityEngine.UI;

namespace info
{
    public class PriorityEditableInfoView : BaseMultiModeEditableInfoView, IInfoFieldView<IssueInfoData.Priority>
    {
        [Header("PriorityEditableInfo")]
        [SerializeField] private IssuePriorityView priorityView = default;
        [SerializeField] private ZText priorityLabel = default;

        /// <summary>
        /// Kept so that a language change can relabel without new data.
        /// </summary>
        private Marker.PriorityEnum lastPriority;

        protected override void Awake()
        {
            base.Awake();

            // Relabels the last priority on a language switch.
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
        }

        private void OnDestroy()
        {
            // Removes the handler so the localization singleton no longer calls RefreshLocale on
            // this destroyed view.
            LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshLocale;
        }

        public void Refresh(IssueInfoData.Priority refreshData)
        {
            var isEdit = refreshData.priorityEnum != null;
            Refresh(refreshData.baseData, isEdit, refreshData.isInherited, refreshData.IsMultiple);

            // With a null priority, the icon and label keep what they showed before.
            if (isEdit)
            {
                lastPriority = refreshData.priorityEnum.Value;
                priorityView.Refresh(lastPriority);

                RefreshLocale();
            }
        }
        
        private void RefreshLocale()
        {
            priorityLabel.text = MarkersHelperShared.GetLocalizedPriorityName(lastPriority);
        }
    }
}
