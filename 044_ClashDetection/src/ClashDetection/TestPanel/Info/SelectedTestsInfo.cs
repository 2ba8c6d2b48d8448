/*
 * Unity view that shows how many tests are selected, formatting the count in bold into a localized
 * text.
 */
using aux;
using info;
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
    public class SelectedTestsInfo : MonoBehaviour, IRefreshableBy<int>
    {
        [SerializeField] private RectTransform selectionLabelHolder;

        [SerializeField] private ZText selectionLabel;

        public bool Visible
        {
            get => gameObject.activeSelf;
            set => gameObject.SetActive(value);
        }

        public void Refresh(int selectionCount)
        {
            // The holder is hidden only for exactly one test. It is shown for 0 and for 2 or more.
            selectionLabelHolder.gameObject.SetActive(selectionCount != 1);
            // The <b> rich-text tags bold only the number, for example "<b>3</b>" placed into the
            // format string.
            selectionLabel.text = string.Format(UserText.ClashTestInfo_XSelectedTestsFormat, $"<b>{selectionCount}</b>");
        }
    }
}
