/*
 * Header row of a result group, with a click area, a name, an optional second caption and expanded
 * or collapsed visuals. Its fixed height and its position are set for the list that places it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2.operationResults
{
    public class GroupView : MonoBehaviour
    {
        [SerializeField] RectTransform container;
        [SerializeField] Button clickArea;
        [SerializeField] Text groupName;
        [SerializeField] GameObject addCaptionContainer;
        [SerializeField] Text addCaption;
        [SerializeField] GameObject expandedView;
        [SerializeField] GameObject collapsedView;
        
        private bool hasAddCaption;

        public event Action OnClicked;

        public bool IsActive { get; private set; }

        /// <summary>
        /// 42 when the extra caption line is shown and 24 otherwise; Refresh keeps it in step with
        /// addCaptionContainer.
        /// </summary>
        public float Height => hasAddCaption ? 42 : 24;

        private void Awake()
        {
            clickArea.onClick.AddListener(() => OnClicked?.Invoke());
        }

        public void Refresh(string value, string addCaption)
        {
            groupName.text = value;
            this.addCaption.text = addCaption;
            hasAddCaption = !addCaption.IsNullOrEmpty();
            addCaptionContainer.SetActive(hasAddCaption);
        }

        public void SetIsExpanded(bool value) 
        { 
            expandedView.SetActive(value);
            collapsedView.SetActive(!value);
        }

        public void SetPosition(float x, float y)
        {
            // y counts downward, so it is negated for the anchored position.
            container.anchoredPosition = new Vector2(x, -y);
        }

        public void SetActive(bool value)
        {
            container.gameObject.SetActive(value);
            // IsActive follows the container, not this component's own GameObject.
            IsActive = value;
        }
    }
}
