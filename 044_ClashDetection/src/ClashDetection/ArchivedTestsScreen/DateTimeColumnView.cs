/*
 * Column that shows a date and a time caption and lets the row move it along x and resize its
 * width while keeping its current y and height, so layout can follow the header widths.
 */
using ClashDetection.ClashTestRevision;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ArchivedTestsScreen
{
    public class DateTimeColumnView : MonoBehaviour, IHasWidthAndPosition
    {
        [SerializeField] private Text dateCaption;
        [SerializeField] private Text timeCaption;

        [SerializeField] private RectTransform rectTransform;

        public void SetCaption(string date, string time)
        {
            dateCaption.text = date;
            timeCaption.text = time;
        }

        public void SetPosition(float x)
        {
            rectTransform.anchoredPosition = new Vector2(x, rectTransform.anchoredPosition.y);
        }

        public void SetWidth(float w)
        {
            rectTransform.sizeDelta = new Vector2(w, rectTransform.sizeDelta.y);
        }
    }
}
