/*
 * Draws the border between panels and exposes its drag area for hit tests. Two write-only flags
 * drive the look: IsVertical shows either the vertical or the horizontal element set and sizes the
 * drag area, and IsDragging swaps the handle colour. Colours come from the desktop or the tablet
 * scheme, chosen by HelperV5.UseTabletSetting.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui6.windows
{

    public class NodeBorderView : MonoBehaviour
    {
        [System.Serializable]
        private class ColorScheme
        {
            [SerializeField] public Color bgColor;
            [SerializeField] public Color outlineColor;

            [SerializeField] public Color handleIdleColor;
            [SerializeField] public Color handleDragColor;
        }
        [Header("Elements")]
        [SerializeField] private RectTransform dragArea;
        /// <summary>
        /// This is the extra thickness added across the border in tablet mode, limited to 0–32.
        /// </summary>
        [SerializeField][Range(0, 32)] private float dragAreaExtraTabletSize;

        [SerializeField] private GameObject[] verticalElements;
        [SerializeField] private GameObject[] horizontalElements;

        [SerializeField] private Image bg;
        [SerializeField] private Image[] handles;
        [SerializeField] private Image[] outlines;


        [Header("Color schemes")]
        [SerializeField] private ColorScheme desktopColors;
        [SerializeField] private ColorScheme tabletColors;

        private bool isDragging;
        private bool isVertical;



        public RectTransform DragArea => this.dragArea;

        public bool IsDragging
        {
            set
            {
                // The setters refresh only on a real change. Both flags start false, so Awake
                // applies the initial look itself.
                if (value != this.isDragging)
                {
                    this.isDragging = value;
                    RefreshColors();
                }
            }
        }

        public bool IsVertical
        {
            set
            {
                if (value != this.isVertical)
                {
                    this.isVertical = value;
                    RefreshElements();
                }
            }
        }

        private void Awake()
        {
            this.RefreshColors();
            this.RefreshElements();
        }

        private void RefreshElements()
        {
            if (HelperV5.UseTabletSetting)
            {
                // The extra size goes across the border: for a vertical border with 16 it is (16,
                // 0), making the hit area 16 units wider.
                this.dragArea.sizeDelta = this.isVertical ? new Vector2(this.dragAreaExtraTabletSize, 0) : new Vector2(0, this.dragAreaExtraTabletSize);
            }
            else
            {
                this.dragArea.sizeDelta = Vector2.zero;
            }

            // Vertical elements are active only when vertical, and horizontal ones only when not,
            // so exactly one set shows.
            foreach (var element in this.verticalElements)
            {
                element.SetActive(this.isVertical);
            }

            foreach (var element in this.horizontalElements)
            {
                element.SetActive(!this.isVertical);
            }
        }

        private void RefreshColors()
        {
            // The scheme is read again on every refresh, so each call uses the setting current at
            // that time.
            ColorScheme colors = HelperV5.UseTabletSetting ? this.tabletColors : this.desktopColors;

            this.bg.color = colors.bgColor;

            Color outlineColor = colors.outlineColor;

            foreach (var outline in this.outlines)
            {
                outline.color = outlineColor;
            }

            // Only the handles depend on the dragging state. The background and outlines depend
            // only on the scheme.
            Color handleColor = this.isDragging ? colors.handleDragColor : colors.handleIdleColor;

            foreach (var icon in this.handles)
            {
                icon.color = handleColor;
            }
        }

    }
}
