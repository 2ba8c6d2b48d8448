/*
 * A clickable brick: it shows a caption and, when clicked, raises OnAddBrickToFieldRequested with
 * the caption's text.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents
{
    public class GroupNameBrickButton : MonoBehaviour
    {
        [SerializeField] private Text titleCaption;
        [SerializeField] private Button button;

        public event Action<string> OnAddBrickToFieldRequested;

        public string Value => titleCaption.text;

        private void Awake()
        {
            // The lambda reads Value at click time, so a caption changed later by SetCaption is
            // the one that gets sent.
            button.onClick.AddListener(() => OnAddBrickToFieldRequested?.Invoke(Value));
        }

        public void SetCaption(string caption)
        {
            titleCaption.text = caption;
        }
    }
}
