/*
 * Picks the hover cursor for markups. Each GetCursor call converts the mouse to local coordinates
 * and asks a ClickStrategy for the hit. The strategy prefers a handle on a selected, movable
 * markup and otherwise falls back to the front markup under the mouse. Select then moves the
 * handle highlight from the previous hit to the new one. ClickData supplies the handle's cursor or
 * eCAN_SELECT, and the measurement variant only falls back to movable markups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace markup
{
    public class HoverCursorComponent<PROVIDER, MP>
        where PROVIDER : IMarkupMouseTransformer, IGetFrontMarkup<MP>
        where MP : class, IDraggableMarkup
    {
        PROVIDER manager;
        ClickStrategy<MP> clickStrategy;
        /// <summary>
        /// The last hover result, kept so its handle highlight can be switched off when the hover
        /// changes.
        /// </summary>
        ClickData<MP>? current;
        bool changeOnlyOverSelected;

        public HoverCursorComponent(PROVIDER manager, ClickStrategy<MP> clickStrategy, bool changeOnlyOverSelected)
        {
            this.manager = manager;
            this.clickStrategy = clickStrategy;
            this.changeOnlyOverSelected = changeOnlyOverSelected;
        }

        /// <summary>
        /// Clears the hover highlight.
        /// </summary>
        public void Close()
        {
            Select(null);
        }

        void Select(ClickData<MP>? data)
        {
            // The old highlight is turned off before the new one is turned on, so hovering the
            // same handle again leaves it highlighted.
            current?.TryToggleSelection(false);

            current = data;

            current?.TryToggleSelection(true);
        }

        public CursorManager.CURSOR GetCursor(MP selectedMarkup, Vector2 mouse)
        {
            var mouseTransformed = manager.TransformPointToLocal(mouse);

            var data = clickStrategy.GetClickData(manager, selectedMarkup, mouseTransformed, changeOnlyOverSelected);
            Select(data);

            if (data.HasValue)
                return data.Value.GetCursor();

            return CursorManager.CURSOR.eNONE;
        }

        public CursorManager.CURSOR GetCursor(IEnumerable<MP> markups, Vector2 mouse)
        {
            var mouseTransformed = manager.TransformPointToLocal(mouse);

            var data = clickStrategy.GetClickData(manager, markups, mouseTransformed, changeOnlyOverSelected);
            Select(data);

            if (data.HasValue)
                return data.Value.GetCursor();

            return CursorManager.CURSOR.eNONE;
        }

        public CursorManager.CURSOR GetCursor(Rect selectionArea, IEnumerable<MP> markups, Vector2 mouse)
        {
            var mouseTransformed = manager.TransformPointToLocal(mouse);

            var data = clickStrategy.GetClickData(manager, markups, mouseTransformed, changeOnlyOverSelected);
            Select(data);

            if (data.HasValue)
                return data.Value.GetCursor();

            // The selection area yields eMOVE only when no handle or markup was hit.
            if (selectionArea.Contains(mouseTransformed))
                return CursorManager.CURSOR.eMOVE;

            return CursorManager.CURSOR.eNONE;
        }
    }

    public struct ClickData<MP> where MP : class, IDraggableMarkup
    {
        public MP markup;
        /// <summary>
        /// A null handle means the whole markup was hit, not one of its handles.
        /// </summary>
        public HandleData? handle;

        public ClickData(MP markup, HandleData? handle = null)
        {
            this.markup = markup;
            this.handle = handle;
        }

        public void TryToggleSelection(bool value)
        {
            // Selection is only toggled for handle hits; whole-markup hits change nothing.
            if (handle.HasValue)
                markup.ToggleSelection(handle.Value, value);
        }

        public CursorManager.CURSOR GetCursor()
        {
            if (handle.HasValue)
                return handle.Value.cursor;

            return CursorManager.CURSOR.eCAN_SELECT;
        }
    }

    public class ClickStrategy<MP> where MP : class, IDraggableMarkup
    {
        public SelectedClickStrategy selectedClickStrategy;

        public ClickStrategy(SelectedClickStrategy selectedClickStrategy)
        {
            this.selectedClickStrategy = selectedClickStrategy;
        }

        public virtual ClickData<MP>? GetClickData(
            IGetFrontMarkup<MP> manager,
            MP selectedMarkup,
            Vector2 mouseTransformed,
            bool onlyOverSelected)
        {
            ClickData<MP>? data = null;

            var handle = selectedClickStrategy.GetHandleData(selectedMarkup, mouseTransformed);
            if (handle != null)
                data = new ClickData<MP>(selectedMarkup, handle);

            // When onlyOverSelected is true the fallback is skipped, so the result is null unless
            // a handle was hit.
            if (data == null && !onlyOverSelected)
            {
                var newMarkup = manager.GetFrontMarkupByCondition(m => m.IsClicked(mouseTransformed));
                if (newMarkup != null)
                    data = new ClickData<MP>(newMarkup);
            }

            return data;
        }

        public virtual ClickData<MP>? GetClickData(
            IGetFrontMarkup<MP> manager,
            IEnumerable<MP> markups,
            Vector2 mouseTransformed,
            bool onlyOverSelected)
        {
            ClickData<MP>? data = null;

            // при наложении markup'ов приоритет отдаётся поздним в списке
            foreach (var m in markups)
            {
                var handle = selectedClickStrategy.GetHandleData(m, mouseTransformed);
                if (handle != null)
                    data = new ClickData<MP>(m, handle);
            }

            if (data == null && !onlyOverSelected)
            {
                var newMarkup = manager.GetFrontMarkupByCondition(m => m.IsClicked(mouseTransformed));
                if (newMarkup != null)
                    data = new ClickData<MP>(newMarkup);
            }

            return data;
        }
    }

    public class Measurement2DClickStrategy<MP> : ClickStrategy<MP> where MP : class, IDraggableMarkup
    {
        public Measurement2DClickStrategy(SelectedClickStrategy selectedClickStrategy) : base(selectedClickStrategy)
        {
        }

        public override ClickData<MP>? GetClickData(
            IGetFrontMarkup<MP> manager,
            MP selectedMarkup,
            Vector2 mouseTransformed,
            bool onlyOverSelected)
        {
            ClickData<MP>? data = null;

            var handle = selectedClickStrategy.GetHandleData(selectedMarkup, mouseTransformed);
            if (handle != null)
                data = new ClickData<MP>(selectedMarkup, handle);

            if (data == null && !onlyOverSelected)
            {
                // Unlike the base strategy, only movable markups qualify for the fallback hit.
                var newMarkup = manager.GetFrontMarkupByCondition(m => m.Movable && m.IsClicked(mouseTransformed));
                if (newMarkup != null)
                    data = new ClickData<MP>(newMarkup);
            }

            return data;
        }
    }

    public class SelectedClickStrategy
    {
        public HandleData? GetHandleData(IDraggableMarkup selectedMarkup, Vector2 mouseTransformed)
        {
            // Handles are offered only for a non-null, movable markup.
            if (selectedMarkup != null && selectedMarkup.Movable)
                return selectedMarkup.GetHandleByPosition(mouseTransformed);

            return null;
        }
    }
}
