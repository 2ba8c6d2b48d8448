/*
 * Table cell with an overlay button whose icon and tooltip depend on whether the row has one
 * overlay or several. It forwards left and right clicks as events. The button is always
 * interactable for a single overlay, and for several only while the supplied property is true.
 */
using System;
using ui6.tableView;
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2.tableView
{
    public class HasOverlayFieldView : TableViewRowFieldBaseMono
    {
        private const string SINGLE_OVERLAY_TOOLTIP_KEY = "Documents2.Table.Open3DOverlay";
        private const string MULTIPLE_OVERLAYS_TOOLTIP_KEY = "Documents2.Table.OpenSheet";

        [SerializeField] GameObject buttonContainer;
        [SerializeField] Button clickArea;
        [SerializeField] RightClickArea rightClickArea;
        [SerializeField] StaticTooltip tooltip;
        [SerializeField] ui7.InteractableBehaviour interactableBehaviour;
        [SerializeField] Image icon;
        [SerializeField] Sprite singleOverlaySprite;
        [SerializeField] Sprite multipleOverlaySprite;

        bool isSingleOverlay;
        IGetEventedProperty<bool> isNeedEnableMultipleOverlays;

        public event Action OnClicked;
        public event Action OnRightClicked;

        protected override void Awake()
        {
            base.Awake();
            clickArea.onClick.AddListener(() => OnClicked?.Invoke());
            rightClickArea.onRightClick += () => OnRightClicked?.Invoke();
        }

        public void SetNeedEnableMultipleOverlays(IGetEventedProperty<bool> value)
        {
            // Unsubscribing the previous property first leaves only one property driving the
            // button when this method is called again.
            if (isNeedEnableMultipleOverlays != null)
                isNeedEnableMultipleOverlays.OnChanged -= RefreshInteractive;

            isNeedEnableMultipleOverlays = value;

            isNeedEnableMultipleOverlays.OnChanged += RefreshInteractive;
            RefreshInteractive(isNeedEnableMultipleOverlays.Value);
        }

        public void Refresh(int overlaysCount)
        {
            // Zero overlays hide the button; exactly one uses the single sprite and tooltip, and
            // two or more use the multiple ones.
            buttonContainer.SetActive(overlaysCount > 0);
            isSingleOverlay = overlaysCount == 1;

            icon.sprite = isSingleOverlay ? singleOverlaySprite : multipleOverlaySprite;
            // Refresh doesn't recompute interactability. After a count change, the button reflects
            // the new count only at the next SetNeedEnableMultipleOverlays call or property
            // change.
            tooltip.Text = (isSingleOverlay ? SINGLE_OVERLAY_TOOLTIP_KEY : MULTIPLE_OVERLAYS_TOOLTIP_KEY).LocalizeString();
        }

        void RefreshInteractive(bool isNeedEnable) =>
            interactableBehaviour.SetInteractable(isSingleOverlay || isNeedEnable);
    }
}
