/*
 * Records markup edits as undoable entries and replays them through a handler. Each entry type
 * stores before and after values for one kind of change, and its Undo or Redo calls the matching
 * method on an IHistoryUndoRedoHandler, passing itself. MarkupsHistory keeps an undo stack and a
 * redo stack. AddHistory can merge a quick run of same-type size edits into one entry. Undo and
 * Redo move an entry between the stacks, but when the entry's view is not shown, the first call
 * may only switch to that view. Listeners learn of stack changes through the UndoRedoStackChanged
 * event.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using UnityEngine;
using vim;
using issue;
using Vector3 = UnityEngine.Vector3;

namespace markup.create
{
    public class MarkupsHistory
    {
        #region IHistoryElem

        /// <summary>
        /// Contract shared by every history entry, so the stacks can hold all kinds of change and
        /// treat them the same way when merging, undoing, redoing and discarding.
        /// </summary>
        public interface IHistoryElem
        {
            /// <summary>
            /// The view the entry belongs to; Undo and Redo ask the handler for this view before
            /// the entry is applied.
            /// </summary>
            HistoryOverView historyOverView { get; }
            DateTime time { get; }
            /// <summary>
            /// When true on both a new entry and the top of the undo stack, and both are the same
            /// runtime type, AddHistory may fold the new entry into the old one instead of pushing
            /// it.
            /// </summary>
            bool changesCanBeContinious { get; }
            /// <summary>
            /// Called on the older entry with the newer one as argument, to take over the newer end
            /// state while keeping the original start state.
            /// </summary>
            void UpdateFrom(IHistoryElem fromData);
            void Undo(IHistoryUndoRedoHandler man);
            void Redo(IHistoryUndoRedoHandler man);
            /// <summary>
            /// Called when the entry is dropped from either stack by ClearStack.
            /// </summary>
            void Clear();
        }

        /// <summary>
        /// Base for crop area entries: they are tied to the crop area view, are never merged, and
        /// do nothing on UpdateFrom or Clear.
        /// </summary>
        public abstract class CropAreaHistoryElem : IHistoryElem
        {
            public HistoryOverView historyOverView { get { return HistoryOverView.CROP_AREA; } }
            /// <summary>
            /// The constructors do not set this, so it stays default(DateTime) unless a caller
            /// assigns it; that does not matter for merging because these entries are not
            /// continuous.
            /// </summary>
            public DateTime time { get; set; }

            public bool changesCanBeContinious { get { return false; } }

            public void UpdateFrom(IHistoryElem fromData) { }
            public void Clear() { }

            public abstract void Undo(IHistoryUndoRedoHandler man);
            public abstract void Redo(IHistoryUndoRedoHandler man);
        }

        /// <summary>
        /// Holds the crop rectangle before and after an edit, so the handler can restore either
        /// one.
        /// </summary>
        public class CropAreaChangedElem : CropAreaHistoryElem
        {
            public Rect CropAreaBefore { get; private set; }
            public Rect CropAreaAfter { get; private set; }
            public CropAreaChangedElem(Rect areaBefore, Rect areaAfter)
            {
                CropAreaBefore = areaBefore;
                CropAreaAfter = areaAfter;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_CropAreaChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_CropAreaChanged(this);
            }
        }
        /// <summary>
        /// Holds the rectangle of a newly created crop area; the handler removes it on undo and
        /// recreates it on redo.
        /// </summary>
        public class CropAreaCreatedElem : CropAreaHistoryElem
        {
            public Rect CropAreaRect { get; private set; }
            public CropAreaCreatedElem(Rect rect)
            {
                CropAreaRect = rect;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_CropAreaCreated(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_CropAreaCreated(this);
            }
        }

        /// <summary>
        /// Groups several entries into one undo step with a view chosen by the caller, so a
        /// compound action is undone or redone as a unit.
        /// </summary>
        public class MultiHistoryElem : IHistoryElem
        {
            private List<IHistoryElem> elems;
            public HistoryOverView historyOverView { get; private set; }

            public MultiHistoryElem(List<IHistoryElem> elems, HistoryOverView historyOverView)
            {
                this.historyOverView = historyOverView;

                // The list is copied, so later changes to the caller's list do not change this
                // entry, though the entries themselves are shared.
                this.elems = new List<IHistoryElem>(elems);
            }

            public void Clear()
            {
                elems.ForEach(e => e.Clear());
            }

            /// <summary>
            /// Undoes in reverse order, so with entries A, B, C the order is C, B, A, and each
            /// sub-change is reverted from the state the later ones left.
            /// </summary>
            public void Undo(IHistoryUndoRedoHandler man)
            {
                for (int i = elems.Count - 1; i >= 0; i--)
                {
                    elems[i].Undo(man);
                }
            }

            /// <summary>
            /// Redoes in the order the entries were recorded, the reverse of Undo.
            /// </summary>
            public void Redo(IHistoryUndoRedoHandler man)
            {
                for (int i = 0; i < elems.Count; i++)
                {
                    elems[i].Redo(man);
                }
            }

            /// <summary>
            /// Always false, so a group is never merged with a following entry.
            /// </summary>
            public bool changesCanBeContinious { get { return false; } }
            /// <summary>
            /// Not set by the constructor, so it stays default(DateTime) unless a caller assigns
            /// it.
            /// </summary>
            public DateTime time { get; set; }
            public void UpdateFrom(IHistoryElem fromData) { }
        }

        /// <summary>
        /// Base for entries about one markup, found by its index. The time is stamped at
        /// construction and again on every UpdateFrom, which the merge window in AddHistory relies
        /// on.
        /// </summary>
        public abstract class MarkupHistoryElem : IHistoryElem
        {
            public HistoryOverView historyOverView { get; set; }
            public DateTime time { get; set; }
            /// <summary>
            /// Settable, so derived constructors (and callers) can make an entry mergeable; it
            /// defaults to false.
            /// </summary>
            public bool changesCanBeContinious { get; set; }


            /// <summary>
            /// Index of the markup the change applies to; the handler uses it to find the markup on
            /// undo and redo.
            /// </summary>
            public int markupIndex;
            public MarkupHistoryElem(HistoryOverView historyOverView, int markupIndex)
            {
                this.historyOverView = historyOverView;

                this.markupIndex = markupIndex;

                // The timestamp taken here is what AddHistory compares against the previous
                // entry's time to decide whether to merge.
                UpdateTime();
            }

            protected void UpdateTime()
            {
                time = DateTime.Now;
            }

            /// <summary>
            /// Restamps the time with DateTime.Now, so a merged entry keeps its window open as long
            /// as each new change arrives within the interval of the last one. Overrides add their
            /// value copying after calling this.
            /// </summary>
            public virtual void UpdateFrom(IHistoryElem fromData)
            {
                UpdateTime();
            }
            public void Clear() { }

            public abstract void Undo(IHistoryUndoRedoHandler man);
            public abstract void Redo(IHistoryUndoRedoHandler man);
        }

        /// <summary>
        /// Holds a 3D position before and after a change; previous is nullable, so the handler can
        /// be told that there was no earlier position.
        /// </summary>
        public class Position3DChanged : IHistoryElem
        {
            public HistoryOverView historyOverView { get { return HistoryOverView.POSITION_3D; } }
            public DateTime time
            {
                get;
                set;
            }
            public bool changesCanBeContinious { get { return false; } }

            public DataWithChange<Vector3>? previous;
            public DataWithChange<Vector3> next;

            /// <summary>
            /// Not read or written by any method of this class.
            /// </summary>
            bool destroyOnClear;

            /// <summary>
            /// time is not set here and stays default(DateTime) unless a caller assigns it; the
            /// entry is not continuous, so merging never compares it.
            /// </summary>
            public Position3DChanged(DataWithChange<Vector3>? previous, DataWithChange<Vector3> next)
            {
                this.previous = previous;
                this.next = next;
            }

            public void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_Pos3dChanged(this);
            }
            public void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_Pos3dChanged(this);
            }
            public void Clear() { }
            public void UpdateFrom(IHistoryElem fromData) { }
        }

        /// <summary>
        /// Holds texture info before and after an image change, each of which may be null.
        /// </summary>
        public class TextureChanged : IHistoryElem
        {
            public HistoryOverView historyOverView { get { return HistoryOverView.IMAGE; } }
            public DateTime time
            {
                get;
                set;
            }
            public bool changesCanBeContinious { get { return false; } }

            public TextureInfo? previous;
            public TextureInfo? next;

            /// <summary>
            /// Not read or written by any method of this class.
            /// </summary>
            bool destroyOnClear;

            public TextureChanged(TextureInfo? previous, TextureInfo? next)
            {
                this.previous = previous;
                this.next = next;
            }

            public void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_TextureChanged(this);
            }
            public void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_TextureChanged(this);
            }

            /// <summary>
            /// Drops both texture references when the entry leaves a stack, so this entry no longer
            /// holds them.
            /// </summary>
            public void Clear()
            {
                previous = null;
                next = null;
            }

            public void UpdateFrom(IHistoryElem fromData) { }
        }
        #region markup creation-related history
        /// <summary>
        /// Keeps the raw data of a created markup, so undo can remove it and redo can rebuild it at
        /// markupIndex.
        /// </summary>
        public class MarkupCreated : MarkupHistoryElem
        {
            public IRawData newMarkup;
            public MarkupCreated(HistoryOverView historyView, int markupIndex, IRawData newMarkup)
                : base(historyView, markupIndex)
            {
                this.newMarkup = newMarkup;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupCreated(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupCreated(this);
            }
        }

        /// <summary>
        /// Keeps the raw data of a deleted markup, so undo can put it back at markupIndex.
        /// </summary>
        public class MarkupDeleted : MarkupHistoryElem
        {
            public IRawData wasMarkup;
            public MarkupDeleted(HistoryOverView historyView, int markupIndex, IRawData wasMarkup)
                : base(historyView, markupIndex)
            {
                this.wasMarkup = wasMarkup;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupDeleted(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupDeleted(this);
            }
        }

        /// <summary>
        /// Base for changes that may also move the markup. moveChangeData carries the position
        /// data, and subclasses use its to member as the end state.
        /// </summary>
        public class MarkupMoved : MarkupHistoryElem
        {
            public MarkupChangePositionData moveChangeData;

            public MarkupMoved(HistoryOverView historyView, int markupIndex, MarkupChangePositionData movedFromData)
                : base(historyView, markupIndex)
            {
                this.moveChangeData = movedFromData;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupMoved(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupMoved(this);
            }
        }
        #endregion //markup creation-related history
        #region markup property changes
        /// <summary>
        /// A text edit also records position data through its MarkupMoved base, since the handler
        /// receives the entry and can restore both. It is not continuous, so each text change is
        /// its own undo step.
        /// </summary>
        public class TextPropChanged : MarkupMoved
        {
            public string textFrom;
            public string textTo;

            public TextPropChanged(
                HistoryOverView historyView,
                int markupIndex,
                MarkupChangePositionData movedFromData,
                string textFrom,
                string textTo)
                : base(historyView, markupIndex, movedFromData)
            {
                this.textFrom = textFrom;
                this.textTo = textTo;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupTextChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupTextChanged(this);
            }
        }

        /// <summary>
        /// A text size change with position data. Being continuous, a quick series of size steps
        /// becomes one undo step from the first sizeFrom to the last sizeTo.
        /// </summary>
        public class TextSizePropChanged : MarkupMoved
        {
            public float sizeFrom;
            public float sizeTo;

            public TextSizePropChanged(
                HistoryOverView historyView,
                int markupIndex,
                MarkupChangePositionData movedFromData,
                float sizeFrom,
                float sizeTo)
                : base(historyView, markupIndex, movedFromData)
            {
                this.sizeFrom = sizeFrom;
                this.sizeTo = sizeTo;
                // Set after the base constructor, so it overrides the default false from
                // MarkupHistoryElem.
                changesCanBeContinious = true;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupTextSizeChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupTextSizeChanged(this);
            }
            /// <summary>
            /// Only the end values are taken from the newer entry. Example: the stored entry is 12
            /// to 14 and the new one is 14 to 16, so after this call the entry reads 12 to 16 and
            /// one undo restores 12.
            /// </summary>
            public override void UpdateFrom(IHistoryElem fromData)
            {
                base.UpdateFrom(fromData);
                // The as cast yields null for any other type, in which case only the time is
                // refreshed.
                var fromTextSizePropChanged = fromData as TextSizePropChanged;
                if (fromTextSizePropChanged != null)
                {
                    sizeTo = fromTextSizePropChanged.sizeTo;
                    // The end position follows the latest change too, so the restored and
                    // reapplied states match the size values.
                    moveChangeData.to = fromTextSizePropChanged.moveChangeData.to;
                }
            }
        }

        /// <summary>
        /// A stroke thickness change with position data; continuous, so a drag of the thickness
        /// control becomes a single undo step.
        /// </summary>
        public class StrokeThicknessPropChanged : MarkupMoved
        {
            public float strokeThicknessFrom;
            public float strokeThicknessTo;

            public StrokeThicknessPropChanged(
                HistoryOverView historyView,
                int markupIndex,
                MarkupChangePositionData movedFromData,
                float strokeThicknessFrom,
                float strokeThicknessTo)
                : base(historyView, markupIndex, movedFromData)
            {
                this.strokeThicknessFrom = strokeThicknessFrom;
                this.strokeThicknessTo = strokeThicknessTo;
                changesCanBeContinious = true;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupStrokeThicknessChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupStrokeThicknessChanged(this);
            }

            /// <summary>
            /// Same merge rule as for text size: the original strokeThicknessFrom and the from
            /// position stay, and the end thickness and end position come from the newer entry.
            /// </summary>
            public override void UpdateFrom(IHistoryElem fromData)
            {
                base.UpdateFrom(fromData);
                var fromStrokePropChangedPropChanged = fromData as StrokeThicknessPropChanged;
                if (fromStrokePropChangedPropChanged != null)
                {
                    strokeThicknessTo = fromStrokePropChangedPropChanged.strokeThicknessTo;
                    moveChangeData.to = fromStrokePropChangedPropChanged.moveChangeData.to;
                }
            }
        }

        /// <summary>
        /// Arrow size change without position data; continuous, so quick steps merge.
        /// </summary>
        public class ArrowSizePropChanged : MarkupHistoryElem
        {
            public float oldValue;
            public float newValue;

            public ArrowSizePropChanged(
                HistoryOverView historyView,
                int markupIndex,
                float oldValue,
                float newValue)
                : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
                changesCanBeContinious = true;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupArrowSizePropChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupArrowSizePropChanged(this);
            }
            /// <summary>
            /// Keeps oldValue from the first entry and takes newValue from the latest, e.g. 2 to 3
            /// followed by 3 to 5 becomes 2 to 5.
            /// </summary>
            public override void UpdateFrom(IHistoryElem fromData)
            {
                base.UpdateFrom(fromData);
                var fromArrowSizePropChanged = fromData as ArrowSizePropChanged;
                if (fromArrowSizePropChanged != null)
                {
                    newValue = fromArrowSizePropChanged.newValue;
                }
            }
        }

        /// <summary>
        /// Line type change. It is not marked continuous, so each change is its own undo step.
        /// </summary>
        public class StrokeTypePropChanged : MarkupHistoryElem
        {
            public LineTypeEnum oldValue;
            public LineTypeEnum newValue;

            public StrokeTypePropChanged(
                HistoryOverView historyView,
                int markupIndex,
                LineTypeEnum oldValue,
                LineTypeEnum newValue)
                : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupStrokeTypePropChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupStrokeTypePropChanged(this);
            }
        }

        /// <summary>
        /// Text color change; the handler sets oldValue on undo and newValue on redo according to
        /// its method names. Not merged.
        /// </summary>
        public class TextColorPropChanged : MarkupHistoryElem
        {
            public vim.ColorTypeEnum oldValue;
            public vim.ColorTypeEnum newValue;

            public TextColorPropChanged(
                HistoryOverView historyView,
                int markupIndex,
                vim.ColorTypeEnum oldValue,
                vim.ColorTypeEnum newValue)
                : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupTextColorPropChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupTextColorPropChanged(this);
            }
        }

        /// <summary>
        /// Text alignment change. Not merged.
        /// </summary>
        public class TextAlignmentPropChanged : MarkupHistoryElem
        {
            public TextAlignmentEnum oldValue;
            public TextAlignmentEnum newValue;

            public TextAlignmentPropChanged(
                HistoryOverView historyView,
                int markupIndex,
                TextAlignmentEnum oldValue,
                TextAlignmentEnum newValue)
                : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupTextAlignmentPropChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupTextAlignmentPropChanged(this);
            }
        }

        /// <summary>
        /// Stroke color change. Not merged.
        /// </summary>
        public class StrokeColorPropChanged : MarkupHistoryElem
        {
            public vim.ColorTypeEnum oldValue;
            public vim.ColorTypeEnum newValue;

            public StrokeColorPropChanged(
                HistoryOverView historyView,
                int markupIndex,
                vim.ColorTypeEnum oldValue,
                vim.ColorTypeEnum newValue)
                : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupStrokeColorPropChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupStrokeColorPropChanged(this);
            }
        }

        /// <summary>
        /// Fill color change. Not merged.
        /// </summary>
        public class FillColorPropChanged : MarkupHistoryElem
        {
            public vim.ColorTypeEnum oldValue;
            public vim.ColorTypeEnum newValue;

            public FillColorPropChanged(
                HistoryOverView historyView,
                int markupIndex,
                vim.ColorTypeEnum oldValue,
                vim.ColorTypeEnum newValue)
                : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupFillColorPropChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupFillColorPropChanged(this);
            }
        }

        /// <summary>
        /// Opacity change. Not merged.
        /// </summary>
        public class OpacityPropChanged : MarkupHistoryElem
        {
            public OpacityTypeEnum oldValue;
            public OpacityTypeEnum newValue;

            public OpacityPropChanged(
                HistoryOverView historyView,
                int markupIndex,
                OpacityTypeEnum oldValue,
                OpacityTypeEnum newValue)
                : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupOpacityPropChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupOpacityPropChanged(this);
            }
        }

        /// <summary>
        /// Start arrowhead change. Not merged.
        /// </summary>
        public class ArrowStartPropChanged : MarkupHistoryElem
        {
            public ArrowheadTypeEnum oldValue;
            public ArrowheadTypeEnum newValue;

            public ArrowStartPropChanged(
                HistoryOverView historyView,
                int markupIndex,
                ArrowheadTypeEnum oldValue,
                ArrowheadTypeEnum newValue)
                : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupArrowStartPropChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupArrowStartPropChanged(this);
            }
        }

        /// <summary>
        /// End arrowhead change. Not merged.
        /// </summary>
        public class ArrowEndPropChanged : MarkupHistoryElem
        {
            public ArrowheadTypeEnum oldValue;
            public ArrowheadTypeEnum newValue;

            public ArrowEndPropChanged(
                HistoryOverView historyView,
                int markupIndex,
                ArrowheadTypeEnum oldValue,
                ArrowheadTypeEnum newValue)
                : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupArrowEndPropChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupArrowEndPropChanged(this);
            }
        }

        /// <summary>
        /// Stamp color change. Not merged.
        /// </summary>
        public class StampColorPropChanged : MarkupHistoryElem
        {
            public vim.ColorTypeEnum oldValue;
            public vim.ColorTypeEnum newValue;

            public StampColorPropChanged(
                HistoryOverView historyView,
                int markupIndex,
                vim.ColorTypeEnum oldValue,
                vim.ColorTypeEnum newValue)
                : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_StampColorPropChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_StampColorPropChanged(this);
            }
        }

        /// <summary>
        /// Stamp size change without position data; continuous, so a fast series of resizes
        /// collapses into one step.
        /// </summary>
        public class StampSizePropChanged : MarkupHistoryElem
        {
            public float oldValue;
            public float newValue;

            public StampSizePropChanged(
                HistoryOverView historyView,
                int markupIndex,
                float oldValue,
                float newValue) : base(historyView, markupIndex)
            {
                changesCanBeContinious = true;
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_StampSizePropChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_StampSizePropChanged(this);
            }
            /// <summary>
            /// Keeps the first oldValue and takes the newest newValue, as the other size entries
            /// do.
            /// </summary>
            public override void UpdateFrom(IHistoryElem fromData)
            {
                base.UpdateFrom(fromData);
                var fromStampSizePropChanged = fromData as StampSizePropChanged;
                if (fromStampSizePropChanged != null)
                {
                    newValue = fromStampSizePropChanged.newValue;
                }
            }
        }

        /// <summary>
        /// Regular pin size change; continuous and merged the same way as stamp size.
        /// </summary>
        public class RegularPinSizePropChanged : MarkupHistoryElem
        {
            public float oldValue;
            public float newValue;

            public RegularPinSizePropChanged(
                HistoryOverView historyView,
                int markupIndex,
                float oldValue,
                float newValue) : base(historyView, markupIndex)
            {
                changesCanBeContinious = true;
                this.oldValue = oldValue;
                this.newValue = newValue;
            }

            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_RegularPinSizePropChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_RegularPinSizePropChanged(this);
            }
            /// <summary>
            /// Keeps the first oldValue and takes the newest newValue.
            /// </summary>
            public override void UpdateFrom(IHistoryElem fromData)
            {
                base.UpdateFrom(fromData);
                var fromRegularPinSizePropChanged = fromData as RegularPinSizePropChanged;
                if (fromRegularPinSizePropChanged != null)
                {
                    newValue = fromRegularPinSizePropChanged.newValue;
                }
            }
        }

        /// <summary>
        /// Stamp shown or hidden. Not merged, so toggling twice gives two undo steps.
        /// </summary>
        public class StampVisibilityPropChanged : MarkupHistoryElem
        {
            public bool oldValue;
            public bool newValue;

            public StampVisibilityPropChanged(
                HistoryOverView historyView,
                int markupIndex,
                bool oldValue,
                bool newValue)
                : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }
            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_StampVisibilityPropChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_StampVisibilityPropChanged(this);
            }
        }

        /// <summary>
        /// Pin shown or hidden. Not merged.
        /// </summary>
        public class RegularPinVisibilityPropChanged : MarkupHistoryElem
        {
            public bool oldValue;
            public bool newValue;

            public RegularPinVisibilityPropChanged(
                HistoryOverView historyView,
                int markupIndex,
                bool oldValue,
                bool newValue)
                : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }
            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_RegularPinVisibilityPropChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_RegularPinVisibilityPropChanged(this);
            }
        }

        /// <summary>
        /// Callout border shown or hidden. Not merged.
        /// </summary>
        public class CalloutBorderVisibilityPropChanged : MarkupHistoryElem
        {
            public bool oldValue;
            public bool newValue;

            public CalloutBorderVisibilityPropChanged(
                HistoryOverView historyView,
                int markupIndex,
                bool oldValue,
                bool newValue)
                : base(historyView, markupIndex)
            {
                this.oldValue = oldValue;
                this.newValue = newValue;
            }
            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_CalloutBorderVisibilityPropChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_CalloutBorderVisibilityPropChanged(this);
            }
        }

        /// <summary>
        /// Draw order change: markupIndex holds the new position and oldMarkupIndex the one before,
        /// so the handler can move the markup back.
        /// </summary>
        public class MarkupOrderChanged : MarkupHistoryElem
        {
            public int oldMarkupIndex;

            public MarkupOrderChanged(
                HistoryOverView historyView,
                int markupIndex,
                int oldMarkupIndex)
                : base(historyView, markupIndex)
            {
                this.oldMarkupIndex = oldMarkupIndex;
            }
            public override void Undo(IHistoryUndoRedoHandler man)
            {
                man.Undo_MarkupOrderChanged(this);
            }
            public override void Redo(IHistoryUndoRedoHandler man)
            {
                man.Redo_MarkupOrderChanged(this);
            }
        }

        #endregion //markup property changes
        #endregion //IHistoryElem

        /// <summary>
        /// Maximum gap in seconds between two mergeable entries. The comparison is strict, so a gap
        /// of exactly 0.7 s starts a new entry.
        /// </summary>
        const float ITEMS_MERGE_INTERVAL = 0.7f;

        /// <summary>
        /// The newest undoable change is on top of undoStack. The redo stack holds undone entries,
        /// the most recently undone on top.
        /// </summary>
        Stack<IHistoryElem> undoStack = new Stack<IHistoryElem>();
        Stack<IHistoryElem> redoStack = new Stack<IHistoryElem>();

        /// <summary>
        /// Receives every Undo_/Redo_ call and answers the view questions in
        /// ShouldApplyHistoryWhenChangingView.
        /// </summary>
        IHistoryUndoRedoHandler manager;

        /// <summary>
        /// Raised after AddHistory (even with null), after an applied undo or redo, and after
        /// Clear, so UI can refresh from UndoStackLength and RedoStackLength.
        /// </summary>
        public event Action UndoRedoStackChanged;

        public MarkupsHistory(IHistoryUndoRedoHandler man)
        {
            manager = man;
        }

        /// <summary>
        /// Pushes a new entry or merges it into the top one. A null entry adds nothing but still
        /// raises the change event.
        /// </summary>
        public void AddHistory(IHistoryElem historyElem)
        {
            if (historyElem != null)
            {
                bool continueFromPrevious = false;

                // Only a continuous new entry looks at the previous one; any other entry goes
                // straight to the push below.
                if (undoStack.Count > 0
                && historyElem.changesCanBeContinious)
                {
                    // The top is popped so it can be inspected, and it is pushed back afterwards
                    // on every path.
                    var prevHistoryElem = undoStack.Pop();

                    // Both must be continuous and of the exact same runtime type. A
                    // TextSizePropChanged never merges into a StrokeThicknessPropChanged, and a
                    // subclass never merges with its base.
                    if (prevHistoryElem.changesCanBeContinious
                    && prevHistoryElem.GetType() == historyElem.GetType())
                    {
                        // Example: the previous entry is stamped at 10.0 s and the new one at 10.5
                        // s; the gap of 0.5 s is under 0.7, so they merge and the previous entry
                        // is restamped by UpdateFrom. A later entry at 11.3 s arrives 0.8 s after
                        // that stamp and is pushed separately. A negative gap also passes this
                        // test.
                        if ((historyElem.time - prevHistoryElem.time).TotalSeconds < ITEMS_MERGE_INTERVAL)
                        {
                            continueFromPrevious = true;
                            prevHistoryElem.UpdateFrom(historyElem);
                        }
                    }
                    // The previous entry goes back on top whether or not it merged, so the stack
                    // is the same as before apart from any update.
                    undoStack.Push(prevHistoryElem);
                }

                // A merged entry is not pushed, and in that case the redo stack is left as it is.
                if (!continueFromPrevious)
                {
                    undoStack.Push(historyElem);
                    // A new step branches history, so every entry that could be redone is dropped
                    // and its Clear is called.
                    ClearStack(redoStack);
                }
            }

            UndoRedoChanged();
        }
        /// <summary>
        /// Ensures the undo statistic is sent at most once until Clear resets it.
        /// </summary>
        bool statUndoSent = false;
        /// <summary>
        /// Undoes the top entry, or when its view is not shown and the handler can switch to it,
        /// only switches the view and leaves both stacks unchanged.
        /// </summary>
        public void Undo(Dictionary<string, string> markupModeStatisticsData)
        {
            if (undoStack.Count == 0)
                return;

            if (!statUndoSent)
            {
                // The statistic is sent even if this call only ends up switching the view.
                Statistics.AddStat(StatActionType.PDFModeUndo, markupModeStatisticsData);
                statUndoSent = true;
            }

            // Peek, not Pop, so the entry stays on the stack when the call only switches the view
            // and a second call can undo it.
            if (ShouldApplyHistoryWhenChangingView(undoStack.Peek()))
            {
                var historyElem = undoStack.Pop();
                // The entry is moved to the redo stack before its Undo runs.
                redoStack.Push(historyElem);

                historyElem.Undo(manager);

                UndoRedoChanged();
            }
        }
        bool statRedoSent = false;
        /// <summary>
        /// Mirror of Undo: redoes the top of the redo stack or only switches to its view, and sends
        /// the redo statistic once until Clear.
        /// </summary>
        public void Redo(Dictionary<string, string> markupModeStatisticsData)
        {
            if (redoStack.Count == 0)
                return;

            if (!statRedoSent)
            {
                Statistics.AddStat(StatActionType.PDFModeRedo, markupModeStatisticsData);
                statRedoSent = true;
            }

            // As in Undo, the entry stays on the redo stack if the call only changed the view.
            if (ShouldApplyHistoryWhenChangingView(redoStack.Peek()))
            {
                var historyElem = redoStack.Pop();
                undoStack.Push(historyElem);

                historyElem.Redo(manager);

                UndoRedoChanged();
            }
        }
        /// <summary>
        /// True when the handler is already on the entry's view, or when it cannot switch to it, so
        /// the change is applied where the user is. False only when TrySetView succeeds, which
        /// makes the caller stop after the switch.
        /// </summary>
        private bool ShouldApplyHistoryWhenChangingView(IHistoryElem historyElem)
        {
            return manager.IsOnTheView(historyElem.historyOverView)
                || !manager.TrySetView(historyElem.historyOverView);
        }

        /// <summary>
        /// Empties a stack from the top down and calls Clear on each entry, letting entries such as
        /// TextureChanged drop what they hold.
        /// </summary>
        private void ClearStack(Stack<IHistoryElem> stack)
        {
            while (stack.Count > 0)
            {
                stack.Pop().Clear();
            }
        }

        /// <summary>
        /// Empties both stacks and resets both statistics flags, so the next undo and redo are
        /// reported again.
        /// </summary>
        public void Clear()
        {
            statRedoSent = false;
            statUndoSent = false;
            ClearStack(undoStack);
            ClearStack(redoStack);

            UndoRedoChanged();
        }

        /// <summary>
        /// Raises the event only if someone is subscribed.
        /// </summary>
        private void UndoRedoChanged()
        {
            if (UndoRedoStackChanged != null)
                UndoRedoStackChanged();
        }

        /// <summary>
        /// Counts for UI state, for example whether undo or redo can be offered.
        /// </summary>
        public int UndoStackLength { get { return undoStack.Count; } }
        public int RedoStackLength { get { return redoStack.Count; } }
    }
}
