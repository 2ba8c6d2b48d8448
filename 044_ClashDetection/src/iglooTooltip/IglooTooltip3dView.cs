/*
 * Shows a property tooltip built from (title, value) pairs. Show recycles the old rows, spawns one
 * row per pair under content, makes the view visible and marks its size as dirty. The next Update
 * that runs while the view is visible calls Resize once, which sets column widths from the rows'
 * preferred widths and then stacks row heights up to MAX_LINES. Awake registers the static
 * Instance and starts the view hidden.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace iglooTooltip
{
    public class IglooTooltip3dView : MonoBehaviour, ITooltip3DView
    {
        [SerializeField] private Transform content;
        [SerializeField] private TooltipRow rowPrefab;
        private List<TooltipRow> spawnedRows = new List<TooltipRow>();

        /// <summary>
        /// Assigned in Awake, so when several views exist, the last one to run Awake is the one
        /// stored here.
        /// </summary>
        public static IglooTooltip3dView Instance;

        private const int MIN_WIDTH = 250;
        private const int MAX_WIDTH = 386;

        private const int MAX_LINES = 10;
        private const int MAX_LINES_PER_ROW = 2;

        private const int LINE_HEIGHT = 15;

        private const string DEFAULT_PROPERTY_DESCRIPTION = "...";

        /// <summary>
        /// Set by Show and cleared by Resize, so layout is deferred to the next visible Update and
        /// runs only once per Show.
        /// </summary>
        private bool sizeIsDirty;
        private bool isActive = false;
        public bool IsVisible
        {
            get
            {
                return isActive;
            }
            set
            {
                isActive = value;
                // Keeps the flag and the GameObject's active state in step. Update does nothing
                // while this is false.
                gameObject.SetActive(value);
            }
        }

        void Awake()
        {
            Instance = this;
            gameObject.SetActive(false);
        }

        private void Update()
        {
            if (!IsVisible)
                return;
            if (sizeIsDirty)
                Resize();
        }

        public void Show(Vector2 positionUI, List<(string, string)> properties)
        {
            // Rows are rebuilt before the dirty flag is set, so Resize later measures the new
            // rows.
            RefreshProperties(properties);
            SetPosition(positionUI);
            IsVisible = true;
            sizeIsDirty = true;
        }

        private void SetPosition(Vector2 uiPosition)
        {

        }

        private void RefreshProperties(List<(string, string)> properties)
        {
            // The previous rows are recycled and the list is cleared, so spawnedRows holds only
            // the current properties' rows.
            HideRows();
            foreach (var prop in properties)
            {
                var row = BuildView();
                row.Title.text = prop.Item1;
                row.Value.text = prop.Item2;
            }
        }

        private void HideRows()
        {
            foreach (var r in spawnedRows)
                r.Recycle();
            spawnedRows.Clear();
        }

        private TooltipRow BuildView()
        {
            // Tracking each row here lets HideRows recycle it and lets Resize measure it.
            var row = (TooltipRow)rowPrefab.Spawn(parent: content);
            spawnedRows.Add(row);
            return row;
        }

        private void Resize()
        {
            // Widths are set before heights. Heights are then taken from each row's Lines.
            sizeIsDirty = false;
            RefreshWidth();
            RefreshHeight();
        }

        private void RefreshHeight()
        {
            // The limit is checked before a row is added, so the total can pass MAX_LINES. For
            // example, 9 lines followed by a 2-line row gives 11. With rows of 2,2,2,2,2,1 lines,
            // the sixth row becomes the "..." row and any later rows are hidden.
            var linesSum = 0;
            var defaultRowsHidden = false;
            foreach (var row in spawnedRows)
            {
                if (linesSum >= MAX_LINES)
                {
                    // Have enough space for default text row
                    if (defaultRowsHidden)
                        row.gameObject.SetActive(false);
                    else
                    {
                        // The first row past the limit is reused as a single-line "..." row with
                        // its title cleared.
                        row.SetHeight(LINE_HEIGHT);
                        row.Title.text = string.Empty;
                        row.Value.text = DEFAULT_PROPERTY_DESCRIPTION;
                        defaultRowsHidden = true;
                    }
                }
                else
                {
                    row.SetHeight(row.Lines * LINE_HEIGHT);
                    linesSum += row.Lines;
                }
            }
        }

        private void RefreshWidth()
        {
            // Padding and the title/value spacing are subtracted from the width limits, so the two
            // columns plus layout fit within MIN_WIDTH..MAX_WIDTH.
            var layoutPadding = rowPrefab.LayoutGroup.padding.horizontal + rowPrefab.LayoutGroup.spacing;

            var titleMaxPreferWidth = 0f;
            var valueMaxPreferWidth = 0f;
            foreach (var row in spawnedRows)
            {
                titleMaxPreferWidth = Mathf.Max(titleMaxPreferWidth, row.GetPrefWidth(row.Title));
                valueMaxPreferWidth = Mathf.Max(valueMaxPreferWidth, row.GetPrefWidth(row.Value));
            }

            var titleWidth = 0f;
            var valueWidth = 0f;
            var all = titleMaxPreferWidth + valueMaxPreferWidth;
            if (all < MIN_WIDTH - layoutPadding)
            {
                // With a padding of 20, preferred widths totalling 150 fall below 230. The title
                // keeps its width and the value stretches, so the total equals MIN_WIDTH.
                titleWidth = titleMaxPreferWidth;
                valueWidth = MIN_WIDTH - layoutPadding - titleWidth;
            }
            else if (all <= MAX_WIDTH - layoutPadding)
            {
                titleWidth = titleMaxPreferWidth;
                valueWidth = valueMaxPreferWidth;
                // might be not optimal for tooltips that have long text in one property,
                // and other ones are way smaller, but whatever
            } // else is long lines, two row height for title and value
            else
            {
                // If the title is narrower than half, it keeps its width and the value takes the
                // rest. Otherwise, the value gets the same check. If both are wider than half,
                // each takes half. With a padding of 20, the width is 366 and each half is 183.
                var width = MAX_WIDTH - layoutPadding;
                var aviableWidth = width / 2;
                if (titleMaxPreferWidth < aviableWidth)
                {
                    titleWidth = titleMaxPreferWidth;
                    valueWidth = width - titleWidth;
                }
                else if (valueMaxPreferWidth < aviableWidth)
                {
                    valueWidth = valueMaxPreferWidth;
                    titleWidth = width - valueWidth;
                }
                else
                {
                    titleWidth = aviableWidth;
                    valueWidth = aviableWidth;
                }
                
            }

            foreach (var row in spawnedRows)
            {
                // Every row gets the same column widths, and each cell is capped at
                // MAX_LINES_PER_ROW lines.
                row.RefreshTitleSize(titleWidth, MAX_LINES_PER_ROW);
                row.RefreshValueSize(valueWidth, MAX_LINES_PER_ROW);
            }
        }
    }
}
