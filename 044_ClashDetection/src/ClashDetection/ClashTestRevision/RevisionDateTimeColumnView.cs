/*
 * Shows the date/time cell of a revision row, with either date and time texts or a local changes
 * caption in their place. Like ColumnView, it is laid out by changing only its width and
 * horizontal offset.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ClashTestRevision
{
    public class RevisionDateTimeColumnView : MonoBehaviour, IHasWidthAndPosition
    {
        [SerializeField] Text dateCaption;
        [SerializeField] Text timeCaption;
        [SerializeField] RectTransform rectTransform;
        [SerializeField] GameObject LocalChangesCaptionObj;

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

        /// <summary>
        /// The two modes exclude each other: turning on the local changes caption hides both the
        /// date and time texts, and turning it off shows them again.
        /// </summary>
        public void SetIsLocalChangesCaptionEnabled(bool value)
        {
            LocalChangesCaptionObj.SetActive(value);
            dateCaption.gameObject.SetActive(!value);
            timeCaption.gameObject.SetActive(!value);
        }
    }
}
