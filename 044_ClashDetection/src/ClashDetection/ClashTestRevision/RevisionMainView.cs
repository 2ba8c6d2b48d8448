/*
 * Shows the left-hand part of a revision row, which holds the revision number. Its clickable
 * background reflects selection and archived status the same way RevisionAddView does, and clicks
 * are raised again as OnClicked.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;
using SelInspector;

namespace ClashDetection.ClashTestRevision
{
    public class RevisionMainView : MonoBehaviour
    {
        public event System.Action OnClicked;
        [SerializeField] MultiStateButton6 clickArea;
        [SerializeField] Text caption;
        [SerializeField] RectTransform rectTransform;
        [SerializeField] GameObject horizontalLine;
        [SerializeField] ButtonStateController buttonStateController;
        bool isPassive;
        bool isSelected;


        private void Awake()
        {
            clickArea.OnClick.AddListener(() => { OnClicked?.Invoke(); });
        }

        public ButtonStateController GetButtonStateController()
        {
            return buttonStateController;
        }

        public void SetIsPassive(bool value)
        {
            isPassive = value;
            RefreshStyle();
        }

        public void SetIsSelected(bool value)
        {
            isSelected = value;
            RefreshStyle();
        }

        void RefreshStyle()
        {
            // Selection takes priority: the state is 1 if selected, 2 if only passive, and 0
            // otherwise.
            clickArea.SetState(isSelected ? 1 : (isPassive ? 2 : 0));
        }

        public void SetCaption(string value)
        {
            // A null or empty caption, as passed for local changes rows, shows a horizontal line
            // instead of blank text.
            if (string.IsNullOrEmpty(value))
            {
                caption.text = string.Empty;
                horizontalLine.SetActive(true);
            }
            else
            {
                caption.text = value;
                horizontalLine.SetActive(false);
            }
        }

        public void SetPosition(float x, float y)
        {
            // Both coordinates are replaced. RevisionPresenter passes y already negated.
            rectTransform.anchoredPosition = new UnityEngine.Vector2(x, y);
        }
    }
}
