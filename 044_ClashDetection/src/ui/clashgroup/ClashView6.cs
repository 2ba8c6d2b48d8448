/*
 * The pooled visual for one clash row. Refresh copies the caption and selection from a
 * ClashModel6. It then shows either the legacy status block or the new status sprite, depending on
 * which clash item the model holds. Clicks and double clicks on the DoubleClickButton are
 * re-raised as plain events, which the model subscribes to while it owns this view.
 */
using ui6;
using UnityEngine;
using System;
using UnityEngine.UI;
using vim;
using ui;
using aux;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

namespace ui.clashgroup
{
    public class ClashView6 : MonoBehaviour
    {
        //background

        public static Color backBlue = ColorsDef.FromInt(182, 216, 255);

        public RectTransform RectTransform;
        [SerializeField] private Image background;
        [SerializeField] private DoubleClickButton clickArea;

        //label
        [SerializeField] private Text label;
        [SerializeField] private GameObject highlightBordersContainer;

        [Header("navis (legacy)")]
        [SerializeField] private GameObject legacyContainer; //navis old version
        [SerializeField] private GameObject statusContainer;
        [SerializeField] private Image statusColor;

        [Header("vertexa (new)")]
        [SerializeField] private GameObject newContainer; //new version
        [SerializeField] private Image statusNew;

        public event Action onAreaClicked;
        public event Action onAreaDoubleClicked;

        ClashModel6 model;

        /// <summary>
        /// Clears every subscriber at once, unlike the model's Release, which removes only its own
        /// two handlers.
        /// </summary>
        public void ResetEvents()
        {
            onAreaClicked = null;
            onAreaDoubleClicked = null;
        }

        void Awake()
        {
            clickArea.onClick.AddListener(AreaClicked);
            clickArea.onDoubleClick.AddListener(AreaButton_doubleClickCallback);
        }

        public void Refresh(ClashModel6 pModel)
        {
            model = pModel;
            this.label.text = model.caption;
            // Selected rows get the light blue backBlue fill and visible highlight borders; other
            // rows are white with the borders hidden.
            if (pModel.selected)
                background.color = backBlue;
            else background.color = Color.white;

            highlightBordersContainer.SetActive(pModel.selected);

            if (pModel.clashItemNew != null)
                RefreshNewView(pModel.clashItemNew);
            else RefreshOldView(pModel.clashItemOld);

            SwitchView(pModel.clashItemNew != null);
        }

        void RefreshOldView(Marker.ClashItem clashItem)
        {
            // When the helper returns no status data, the status block is hidden rather than
            // keeping the previous color. This matters because views are reused between rows.
            var data = ClashHelperShared.GetOldClashStatusData(model.data, clashItem);
            if (data != null)
            {
                statusContainer.SetActive(true);
                this.statusColor.color = data.color;
            }
            else
                statusContainer.SetActive(false);
        }

        void RefreshNewView(vim.Marker.RClashItem clashItem)
        {
            // The status icon comes from SerializedDataHolder, looked up by the clash item's
            // Status.
            var sprite = Singleton<SerializedDataHolder>.Instance.GetClashStatusSprite(clashItem.Status);
            this.statusNew.sprite = sprite;
        }

        void SwitchView(bool newClash)
        {
            legacyContainer.SetActive(!newClash);
            newContainer.SetActive(newClash);
        }

        public GameObject gObject => gameObject;

        public void SetY(float y)
        {
            // Rows are laid downward from the anchor. With 52-unit rows, y 104 gives anchored
            // position (0, -104), the third row.
            RectTransform.anchoredPosition = new Vector2(0, -y);
        }

        #region Unity event handlers

        private void AreaClicked()
        {
            onAreaClicked?.Invoke();
        }

        private void AreaButton_doubleClickCallback()
        {
            onAreaDoubleClicked?.Invoke();
        }
        #endregion
    }
}
