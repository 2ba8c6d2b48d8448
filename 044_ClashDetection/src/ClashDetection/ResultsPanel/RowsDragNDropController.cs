using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ClashDetection.ResultsPanel {
    // Класс управляет состоянием перенесения стартовых маркеров в дочерние
    public class RowsDragNDropController : IDragHandler {
        // ============ Delegates & events
        public event Action<List<ClashBase>, ClashBase> OnPresentersDropped;
        /// <summary>
        /// The controller only asks for selection through this event; the rest of the drag reads
        /// IsSelected, so subscribers must update it synchronously.
        /// </summary>
        public event Action<ClashBase> SelectClashRequest;

        // ============ Fields
        private List<ClashBase> clashes = new List<ClashBase>();
        private List<ClashBase> draggedClashes = new List<ClashBase>();
        private ClashBase lastUnderMouseClash;

        // === Highlighting
        private DragGhost ghost;

        private RectTransform mainScrollViewport;
        private RectTransform dragArea;

        private bool isEditMode = false;

        // ============ Constructors
        public RowsDragNDropController(
            List<ClashBase> list, 
            DragGhost ghost, 
            RectTransform mainScrollViewport,
            RectTransform dragArea) {

            this.mainScrollViewport = mainScrollViewport;
            this.dragArea = dragArea;
            this.ghost = ghost;
            // The list is shared by reference, so drags always see the current rows.
            this.clashes = list;
        }

        // ============ Functions
        public void SetIsEditMode(bool value) {
            isEditMode = value;
        }

        public bool DragStart(Vector2 pos) {
            // Drags start only in edit mode and only inside the drag area.
            if (!isEditMode || !HandledByViewports(pos)) {
                return false;
            }

            bool started = false;
            ClashBase underCursor = null;

            // Есть ли под курсором старт, который можно перенести?
            foreach (var clash in GetEnumerationOfAllPresenters()) {
                if (!CanDrag(clash)) {
                    continue;
                }
                if (clash.IsMouseHover(pos)) {
                    started = true;
                    underCursor = clash;
                    break;
                }
            }

            if (started && underCursor != null) {
                // Логика автовыделения 
                // Если стартовый маркер под курсором на момент начала перетаскивания не выделен 
                // Он вытовняет прежнее выделение и становится выделен
                if (!underCursor.IsSelected) {
                    // An unselected row under the cursor replaces the existing selection before
                    // the dragged set is collected.
                    SelectClashRequest?.Invoke(underCursor);
                }

                // Перетаскиваются все выделенные маркеры, если они не запрещены для дроп
                draggedClashes.Clear();
                // All selected rows are dragged; if any of them may not be dragged, the whole set
                // is dropped.
                FillListWithSelectedPresenters(draggedClashes, out bool canDrag);
                if (!canDrag) {
                    draggedClashes.Clear(); // Перенос маркеров запрещён - просто сбросить массив
                }
            }

            // Включить призрак при удачном начале дропа и в переносимом списке есть элементы
            if (started && draggedClashes.Count > 0) {
                ghost.RefreshByRectTransform(underCursor.MainViewRT);
                ghost.SetIsActive(true);
            }

            // True only when a draggable row was hit and a non-empty set was collected.
            return started && draggedClashes.Count > 0;
        }

        // Проверяет находится ли точка во вьюпортах, в которых возможен перенос
        private bool HandledByViewports(Vector2 mousePosition) {
            return UnityHelpersShared.RectangleContainsUIPoint(dragArea, mousePosition);
        }

        // Заполняет список выделенными маркерами, которые могут быть перенесены
        // Если встречается маркер, который перенос запрещён - флаг становится отрицательным
        private void FillListWithSelectedPresenters(List<ClashBase> list, out bool canDrag) {
            canDrag = true;

            foreach (var clash in GetEnumerationOfAllPresenters()) {
                if (clash.IsSelected) {
                    if (!CanDrag(clash)) {
                        // Заметили маркер, перетаскивание которого запрещено
                        // Критической ошибкой считать это не стоит, но надо сбросить перетаскиваемый массив
                        canDrag = false;
                    }
                    list.Add(clash);
                }
            }
        }

        private bool CanDrag(ClashBase clash) {
            // Групповые окончательные маркеры не двигаются
            if (clash.IsGroup) {
                return false;
            }
            
            // Таскается состояние (закрыт, игнор, новый) внутрь группы (группируется)
            // Перенос только тех маркеров, которые не попадают группу
            if (clash.Parent != null) {
                // A child may move only while its parent group state is unchanged.
                return clash.Parent.MarkerState == eMarkerState.None;
            }

            // Перенос групп запрещён
            if (clash.MarkerState != eMarkerState.None && clash.Parent == null) {
                return false;
            }

            return true;
        }

        public void DragFinishHandle() {
            // A copy is passed because the working list is cleared right after; the target may be
            // null when the drop is not over a row.
            OnPresentersDropped?.Invoke(new List<ClashBase>(draggedClashes), lastUnderMouseClash);

            // Обновить состояние построчного редактирования
            lastUnderMouseClash = null;

            // Очистить список маркеров перенесённых
            draggedClashes.Clear();
            ghost.SetIsActive(false);
        }

        public void DragHandle(Vector2 pos, Vector2 delta) {
            var enumerable = GetEnumerationOfAllPresenters();

            lastUnderMouseClash = null;
            foreach (var clash in enumerable) {
                if (clash.IsMouseHover(pos)) {
                    lastUnderMouseClash = clash;
                    break;
                }
            }

            // Установка призрака в позицию
            ghost.Move(delta);

            // Установка иконки курсора
            if (lastUnderMouseClash != null && !CanDropInside(lastUnderMouseClash)) {
                CursorManager.SetCursor(CursorManager.CURSOR.busy);
            } else {
                CursorManager.SetCursor(CursorManager.CURSOR.arrow);
            }
        }

        private bool CanDropInside(IClashData target) {
            if (target == null) {
                return true;
            }

            // В группу можно только если её состояние не изменялось
            if (target.IsGroup && target.MarkerState != eMarkerState.None) {
                return false;
            }

            // Можно в маркер в группе и в группу
            if (target.IsGroup || target.Parent == null) {
                return true;
            }

            // A child row defers to its parent group's rule.
            return CanDropInside(target.Parent);
        }

        /// <summary>
        /// Walks top-level rows and one level of children only, in display order.
        /// </summary>
        private IEnumerable<ClashBase> GetEnumerationOfAllPresenters() {
            foreach (var clash in clashes) {
                yield return clash;
                if (clash.Children != null) {
                    foreach (var child in clash.Children) {
                        yield return child;
                    }
                }
            }
        }
    }
}
