/*
 * Draws the drag preview: a caption and an icon that follow the mouse. An extra background and a
 * count badge appear only when several items are dragged. The controller fills it through
 * ShowAsSingle or ShowAsMulti and moves it each frame with UpdateByMousePosition.
 */
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2.dragNDrop
{
    public class DragNDropView : MonoBehaviour
    {
        [SerializeField] RectTransform container;
        [SerializeField] Text caption;
        [SerializeField] Image icon;
        [SerializeField] GameObject secondBackground;
        [SerializeField] GameObject countContainer;
        [SerializeField] Text countCaption;

        public void ShowAsSingle(string caption, Sprite icon)
        {
            this.caption.text = caption;
            this.icon.sprite = icon;
            SetViewMode(ViewMode.Single);
            container.gameObject.SetActive(true);
        }

        public void ShowAsMulti(string caption, Sprite icon, int count)
        {
            this.caption.text = caption;
            this.icon.sprite = icon;
            countCaption.text = count.ToString();
            SetViewMode(ViewMode.Multi);
            container.gameObject.SetActive(true);
        }

        public void Hide() =>
            container.gameObject.SetActive(false);

        public void UpdateByMousePosition() =>
            container.transform.position = Input.mousePosition;

        void SetViewMode(ViewMode mode)
        {
            // Single and Multi differ only in these two objects; the caption and icon are shared.
            secondBackground.SetActive(mode == ViewMode.Multi);
            countContainer.SetActive(mode == ViewMode.Multi);
        }

        enum ViewMode
        {
            Single,
            Multi
        }
    }
}
