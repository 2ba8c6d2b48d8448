/*
 * Shows a clickable footer for loading more items in one of four states: normal, loading, error
 * with a caption, or hidden. Clicks on its button are raised as OnClicked. The button is active
 * only in the normal and error states, so no click can arrive while loading or hidden.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ClashTestRevision
{
    public class LoadMoreComponent : MonoBehaviour
    {
        public event Action OnClicked;
        [SerializeField] Button clickArea;
        [SerializeField] GameObject loadingAnimation;
        [SerializeField] Text errorCaption;
        [SerializeField] GameObject errorContent;

        private void Awake()
        {
            // The listener is added once in Awake. OnClicked may have no subscribers until a
            // presenter attaches one.
            clickArea.onClick.AddListener(() => { OnClicked?.Invoke(); });
        }

        public void SetErrorState(string errorCaption)
        {
            clickArea.gameObject.SetActive(true);
            this.errorCaption.text = errorCaption;
            errorContent.SetActive(true);
            loadingAnimation.SetActive(false);
        }

        public void SetNormalState()
        {
            clickArea.gameObject.SetActive(true);
            errorContent.SetActive(false);
            loadingAnimation.SetActive(false);
        }

        public void SetLoadingState()
        {
            clickArea.gameObject.SetActive(false);
            errorContent.SetActive(false);
            loadingAnimation.SetActive(true);
        }

        public void Hide()
        {
            clickArea.gameObject.SetActive(false);
            errorContent.SetActive(false);
            loadingAnimation.SetActive(false);
        }
    }
}
