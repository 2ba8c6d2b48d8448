/*
 * Shows a shadow when the table columns are at least as wide as the header area left visible
 * beside the column switcher. Init subscribes to the column-width property and to a header-width
 * observer that Update ticks every frame, then computes the visibility once.
 */
namespace ui6.tableView
{
    using UnityEngine;

    public class ColumnSwitcherShadowComponent : MonoBehaviour
    {
        [SerializeField]
        private RectTransform headerContainer;
        [SerializeField]
        private RectTransform columnSwitcherContainer;
        [SerializeField]
        private GameObject shadow;


        private WidthChangeObserver headerContainerObs;
        private IGetEventedProperty<float> columnsWidth;

        public void Init(IGetEventedProperty<float> columnsWidth)
        {
            this.columnsWidth = columnsWidth;
            columnsWidth.OnChanged += _ => RefreshShadowVisibility();

            this.headerContainerObs = new WidthChangeObserver(headerContainer);
            headerContainerObs.OnChanged += RefreshShadowVisibility;

            RefreshShadowVisibility();
        }

        void Update()
        {
            // The observer is ticked every frame so that header width changes can raise its
            // OnChanged event.
            this.headerContainerObs.Tick();
        }

        private void RefreshShadowVisibility()
        {
            // Returns until Init has set both sources.
            if (this.columnsWidth == null || this.headerContainerObs == null)
            {
                return;
            }

            var columnsWidth = this.columnsWidth.Value;
            // For example, a header 500 wide with a switcher 40 wide leaves 460 visible, so
            // columns 460 or wider turn the shadow on.
            var headerVisibleWidth = this.headerContainerObs.Value - this.columnSwitcherContainer.rect.width;
            this.shadow.SetActive(headerVisibleWidth <= columnsWidth);
        }
    }
}
