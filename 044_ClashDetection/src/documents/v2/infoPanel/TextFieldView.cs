/*
 * A labelled field that shows a value, a "none" placeholder or a "multiple values" placeholder,
 * keeping exactly one of its three views active.
 */
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2.infoPanel
{
    public class TextFieldView : MonoBehaviour
    {
        private enum State
        {
            Default,
            None,
            Multiple
        }

        [SerializeField] private Text titleCaption;
        [SerializeField] private Text caption;
        [SerializeField] private GameObject defaultView;
        [SerializeField] private GameObject noneValueView;
        [SerializeField] private GameObject multipleValueView;

        public string FieldTitle => titleCaption.text;

        public void RefreshAsDefault(string value)
        {
            // Only the default state writes the caption. None and Multiple leave the previous text
            // in the hidden default view.
            caption.text = value;
            RefreshState(State.Default);
        }

        public void RefreshAsNone()
        {
            RefreshState(State.None);
        }

        public void RefreshAsMultiple()
        {
            RefreshState(State.Multiple);
        }

        /// <summary>
        /// Each state activates its own view and hides the other two.
        /// </summary>
        private void RefreshState(State state)
        {
            defaultView.SetActive(state == State.Default);
            noneValueView.SetActive(state == State.None);
            multipleValueView.SetActive(state == State.Multiple);
        }
    }
}
