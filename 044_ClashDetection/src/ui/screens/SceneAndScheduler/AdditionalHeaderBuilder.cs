/*
 * Builds and manages the row of extra column headers above the scene list. On Awake it spawns one
 * ColumnPresenter per ColumnType, each pairing a header view with a function that pulls that
 * column's value out of a HeadData. Refresh reorders the headers by a saved type order and applies
 * widths, and RefreshPositions lays them out left to right and stretches the scroll content. The
 * Consume methods take pointer input in sequence: hover, then drag start, which decides between a
 * border resize and a column move, then per-frame border or column drags, and finally a drop that
 * yields an insertion index. Width changes made by dragging a border are passed on through
 * OnRefreshSize so other rows can resize.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;

namespace ui.screens.SceneAndScheduler
{

    public class AdditionalHeaderBuilder : MonoBehaviour
    {
        [SerializeField] ColumnHeader prefabColumn;

        /// <summary>
        /// Headers in their current on-screen order; GetColumnsTypeOrder reports this order, and
        /// drop indices refer to positions in it.
        /// </summary>
        public List<ColumnPresenter> SpawnedHeaders;
        /// <summary>
        /// Raised after a header border drag changes a width, once positions have already been
        /// recomputed.
        /// </summary>
        public event Action OnRefreshSize;

        public float viewportWidth => viewport.rect.width;
        public RectTransform viewport;
        public RectTransform content;
        /// <summary>
        /// Raised with the grabbed header's width when a drag starts on a header's main area rather
        /// than its border.
        /// </summary>
        public event Action<float> OnStartDrag;

        /// <summary>
        /// Index of the header whose main area started the current drag, or -1 when the last drag
        /// start hit a border or nothing.
        /// </summary>
        public int draggedIndex;

        void Awake()
        {
            // The order of this list is the default column order; only SIZE has TextOnLeftSide set
            // to false.
            SpawnedHeaders = new List<ColumnPresenter>
            {
                SpawnColumnPresenter(ColumnType.SIZE, data => new ColumnPresenter.Data(data.Size), false),
                SpawnColumnPresenter(ColumnType.LASTEXPORT, data => new ColumnPresenter.Data(data.Exported, data.ExportedDT)),
                SpawnColumnPresenter(ColumnType.LASTEXPORTBY, data => new ColumnPresenter.Data(data.ExportedBy)),
                SpawnColumnPresenter(ColumnType.LASTSYNC, data => new ColumnPresenter.Data(data.Synced, data.SyncedDT)),
                SpawnColumnPresenter(ColumnType.LASTSYNCBY, data => new ColumnPresenter.Data(data.SyncedBy)),
                SpawnColumnPresenter(ColumnType.ORIGINALNAME, data => new ColumnPresenter.Data(data.OriginalName)),
                SpawnColumnPresenter(ColumnType.POSITIONING, data => new ColumnPresenter.Data(data.Positioning)),
                SpawnColumnPresenter(ColumnType.UNITTRNASFORM, data => new ColumnPresenter.Data(data.UnitTransform)),
                SpawnColumnPresenter(ColumnType.EvvirelExportVersion, data => new ColumnPresenter.Data(data.EvvirelExportVersion)),
                SpawnColumnPresenter(ColumnType.LINKID, data => new ColumnPresenter.Data(data.LinkID)),
            };
        }

        public void Refresh(ColumnType[] types, float[] width)
        {
            // Headers are ordered by where their Type sits in types, so types acts as the saved
            // column order.
            SpawnedHeaders.Sort((a, b) =>
            {
                int aIndex = types.FindIndex(t => t == a.Type);
                int bIndex = types.FindIndex(t => t == b.Type);
                return aIndex.CompareTo(bIndex);
            });
            // Widths are applied by position after sorting, so width[i] belongs to the i-th type
            // of the new order, and width must not be longer than SpawnedHeaders.
            for (int i = 0; i < width.Length; i++)
            {
                SpawnedHeaders[i].SetWidth(width[i]);
            }
            RefreshPositions();
        }

        public void RefreshColumnsCaption()
        {
            for (int i = 0; i < SpawnedHeaders.Count; i++)
            {
                SpawnedHeaders[i].RefreshName();
            }
        }

        public ColumnType[] GetColumnsTypeOrder()
        {
            ColumnType[] types = new ColumnType[SpawnedHeaders.Count];
            for (int i = 0; i < SpawnedHeaders.Count; i++)
            {
                types[i] = SpawnedHeaders[i].Type;
            }
            return types;
        }

        /// <summary>
        /// Every header's OnChangeWidth is routed here through ColumnPresenter; positions are
        /// refreshed before OnRefreshSize fires, so listeners see the new layout.
        /// </summary>
        private void Column_OnChangeWidth()
        {
            RefreshPositions();
            OnRefreshSize?.Invoke();
        }

        /// <summary>
        /// Each header starts where the previous one ends: widths 100, 80 and 120 give x = 0, 100
        /// and 180 and a total of 300. The content is made at least as wide as the viewport, so a
        /// 500-wide viewport makes it 500, not 300.
        /// </summary>
        public void RefreshPositions()
        {
            float currentPosX = 0;
            foreach (var header in SpawnedHeaders)
            {
                header.SetPositionX(currentPosX);
                currentPosX += header.Width;
            }

            var cv = content.sizeDelta;
            cv.x = Mathf.Max(currentPosX, viewportWidth);
            content.sizeDelta = cv;
        }

        private ColumnPresenter SpawnColumnPresenter(ColumnType type, Func<HeadData, ColumnPresenter.Data> dataGetter, bool textOnLeftSide = true) => new ColumnPresenter(type, SpawnColumnView(), dataGetter, Column_OnChangeWidth) { TextOnLeftSide = textOnLeftSide };

        private ColumnHeader SpawnColumnView() => prefabColumn.Spawn(transform);

        /// <summary>
        /// Returns the hover target of the first header, in list order, that reports one, or NONE.
        /// </summary>
        public HoverTarget ConsumeHover(Vector2 mouse)
        {
            var target = HoverTarget.NONE;
            foreach (var header in SpawnedHeaders)
            {
                var hs = header.View.ConsumeHover(mouse);
                if (hs != HoverTarget.NONE)
                {
                    target = hs;
                    break;
                }
            }
            return target;
        }

        /// <summary>
        /// Stops at the first header that reports any target. A BORDER hit has already armed that
        /// header's own resize inside ColumnHeader.ConsumeDragStart, while a DRAGAREA hit records
        /// draggedIndex and raises OnStartDrag.
        /// </summary>
        public HoverTarget ConsumeDragStart(Vector2 mousePos, Vector2 delta)
        {
            var result = HoverTarget.NONE;
            draggedIndex = -1;
            for (int i = 0; i < SpawnedHeaders.Count; i++)
            {
                result = SpawnedHeaders[i].View.ConsumeDragStart(mousePos, delta);
                if (result == HoverTarget.DRAGAREA)
                {
                    draggedIndex = i;
                    OnStartDrag?.Invoke(SpawnedHeaders[i].Width);
                }
                if (result != HoverTarget.NONE)
                {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Forwarded to every header; only a header armed by ConsumeDragStart changes width. The
        /// delta argument is not passed on.
        /// </summary>
        public void ConsumeDragRightBorder(Vector2 mouse, Vector2 delta)
        {
            foreach (var header in SpawnedHeaders)
            {
                header.View.ConsumeDragRightBorder(mouse);
            }
        }

        /// <summary>
        /// Returns where a moved column would be inserted, as a world x. A header under the mouse
        /// gives its left or right edge, depending on which half the mouse is in. Otherwise the
        /// result falls back to the last header's right edge when the mouse is right of the first
        /// header's midpoint, or to the first header's left edge.
        /// </summary>
        public DragResult ConsumeDragColumn(Vector2 mouse, Vector2 delta)
        {
            DragResult result = new DragResult(false, HoverTarget.NONE, 0);

            foreach (var header in SpawnedHeaders)
            {
                result = header.View.ConsumeDrag(mouse, delta);
                if (result.IsStarted)
                {
                    result.DraggedElement = HoverTarget.DRAGAREA;
                    break;
                }
            }
            if (result.DraggedElement != HoverTarget.DRAGAREA)
            {
                if (SpawnedHeaders[0].View.MouseOnRightOfIt(mouse))
                {
                    var lastHeader = SpawnedHeaders[SpawnedHeaders.Count - 1];
                    // Right edge of the last header: its world x plus its UI width scaled by
                    // ui3Scale.
                    float x = lastHeader.View.transform.position.x + lastHeader.Width * UnityHelpersShared.ui3Scale;
                    result = new DragResult(true, HoverTarget.DRAGAREA, x);
                } else
                {
                    result = new DragResult(true, HoverTarget.DRAGAREA, SpawnedHeaders[0].View.transform.position.x);
                }
            }
            return result;
        }

        /// <summary>
        /// Clears every header's border drag flag, then computes the insertion index for a dropped
        /// column. With three headers, a drop on the right half of header 1 gives 2, and a drop on
        /// its left half gives 1. Off all headers, the mouse is compared with header 0's midpoint,
        /// giving Count (3) or 0.
        /// </summary>
        public int GetIndexOfDropConsumedHead(Vector2 mouse)
        {
            SpawnedHeaders.ForEach(h => { h.View.SetIsDragged(false); });
            int index = -1;
            for (int i = 0; i < SpawnedHeaders.Count; i++)
            {
                if (SpawnedHeaders[i].View.ConsumeDrop(mouse))
                {
                    if (SpawnedHeaders[i].View.MouseOnRightOfIt(mouse))
                    {
                        index = i + 1;
                        break;
                    }
                    else
                    {
                        index = i;
                        break;
                    }
                }
            }
            if (index == -1)
            {
                if (SpawnedHeaders[0].View.MouseOnRightOfIt(mouse))
                {
                    index = SpawnedHeaders.Count;
                } else
                {
                    index = 0;
                }
            }
            return index;
        }
    }

}
