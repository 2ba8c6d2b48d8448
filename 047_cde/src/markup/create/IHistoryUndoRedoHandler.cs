/*
 * Applies history entries in both directions: for every MarkupsHistory entry type used here there
 * is an Undo_ and a Redo_ method taking that entry, covering markup creation, deletion and moves,
 * texture and 3D-position changes, single property edits, draw order, stamp and pin settings,
 * callout borders and crop areas. IsOnTheView and TrySetView take a HistoryOverView and return a
 * bool, while every Undo_ and Redo_ method returns nothing, so any failure while applying an entry
 * stays inside the implementer.
 */
namespace markup.create
{
    /// <summary>
    /// Undo_ and Redo_ methods come in pairs that share one parameter type, so the same entry
    /// object can be handed to either half.
    /// </summary>
    public interface IHistoryUndoRedoHandler
    {
        /// <summary>
        /// HistoryOverView is also what IHistorySaver's callbacks receive when they build an entry,
        /// so recording and replaying work against the same view type.
        /// </summary>
        bool IsOnTheView(HistoryOverView historyOverView);
        bool TrySetView(HistoryOverView  historyOverView);

        void Undo_MarkupCreated(MarkupsHistory.MarkupCreated markupCreated);
        void Redo_MarkupCreated(MarkupsHistory.MarkupCreated markupCreated);

        void Undo_MarkupDeleted(MarkupsHistory.MarkupDeleted markupDeleted);
        void Redo_MarkupDeleted(MarkupsHistory.MarkupDeleted markupDeleted);

        void Undo_MarkupMoved(MarkupsHistory.MarkupMoved markupMoved);
        void Redo_MarkupMoved(MarkupsHistory.MarkupMoved markupMoved);

        void Undo_TextureChanged(MarkupsHistory.TextureChanged textureChanged);
        void Redo_TextureChanged(MarkupsHistory.TextureChanged textureChanged);

        void Undo_Pos3dChanged(MarkupsHistory.Position3DChanged position3DChanged);
        void Redo_Pos3dChanged(MarkupsHistory.Position3DChanged position3DChanged);
        /// <summary>
        /// From here each editable markup property has its own entry type and pair; tracking one
        /// more property in history means a new pair here, which every implementer must then
        /// provide.
        /// </summary>
        void Undo_MarkupTextChanged(MarkupsHistory.TextPropChanged textPropChanged);
        void Redo_MarkupTextChanged(MarkupsHistory.TextPropChanged textPropChanged);
        void Undo_MarkupTextSizeChanged(MarkupsHistory.TextSizePropChanged textSizePropChanged);
        void Redo_MarkupTextSizeChanged(MarkupsHistory.TextSizePropChanged textSizePropChanged);
        void Undo_MarkupStrokeThicknessChanged(MarkupsHistory.StrokeThicknessPropChanged strokeThicknessPropChanged);
        void Redo_MarkupStrokeThicknessChanged(MarkupsHistory.StrokeThicknessPropChanged strokeThicknessPropChanged);
        void Undo_MarkupArrowSizePropChanged(MarkupsHistory.ArrowSizePropChanged arrowSizePropChanged);
        void Redo_MarkupArrowSizePropChanged(MarkupsHistory.ArrowSizePropChanged arrowSizePropChanged);
        void Undo_MarkupStrokeTypePropChanged(MarkupsHistory.StrokeTypePropChanged strokeTypePropChanged);
        void Redo_MarkupStrokeTypePropChanged(MarkupsHistory.StrokeTypePropChanged strokeTypePropChanged);
        void Undo_MarkupTextColorPropChanged(MarkupsHistory.TextColorPropChanged textColorPropChanged);
        void Redo_MarkupTextColorPropChanged(MarkupsHistory.TextColorPropChanged textColorPropChanged);
        void Undo_MarkupTextAlignmentPropChanged(MarkupsHistory.TextAlignmentPropChanged textAlignmentPropChanged);
        void Redo_MarkupTextAlignmentPropChanged(MarkupsHistory.TextAlignmentPropChanged textAlignmentPropChanged);
        void Undo_MarkupStrokeColorPropChanged(MarkupsHistory.StrokeColorPropChanged strokeColorPropChanged);
        void Redo_MarkupStrokeColorPropChanged(MarkupsHistory.StrokeColorPropChanged strokeColorPropChanged);
        void Undo_MarkupFillColorPropChanged(MarkupsHistory.FillColorPropChanged fillColorPropChanged);
        void Redo_MarkupFillColorPropChanged(MarkupsHistory.FillColorPropChanged fillColorPropChanged);
        void Undo_MarkupOpacityPropChanged(MarkupsHistory.OpacityPropChanged opacityPropChanged);
        void Redo_MarkupOpacityPropChanged(MarkupsHistory.OpacityPropChanged opacityPropChanged);
        void Undo_MarkupArrowStartPropChanged(MarkupsHistory.ArrowStartPropChanged arrowStartPropChanged);
        void Redo_MarkupArrowStartPropChanged(MarkupsHistory.ArrowStartPropChanged arrowStartPropChanged);
        void Undo_MarkupArrowEndPropChanged(MarkupsHistory.ArrowEndPropChanged arrowEndPropChanged);
        void Redo_MarkupArrowEndPropChanged(MarkupsHistory.ArrowEndPropChanged arrowEndPropChanged);
        /// <summary>
        /// Draw-order changes have their own MarkupOrderChanged entry, kept apart from the property
        /// edits above.
        /// </summary>
        void Undo_MarkupOrderChanged(MarkupsHistory.MarkupOrderChanged markupOrderChanged);
        void Redo_MarkupOrderChanged(MarkupsHistory.MarkupOrderChanged markupOrderChanged);
        /// <summary>
        /// Stamp color, size and visibility follow, then regular pin size and visibility, each with
        /// its own entry type.
        /// </summary>
        void Undo_StampColorPropChanged(MarkupsHistory.StampColorPropChanged stampColorPropChanged);
        void Redo_StampColorPropChanged(MarkupsHistory.StampColorPropChanged stampColorPropChanged);
        void Undo_StampSizePropChanged(MarkupsHistory.StampSizePropChanged stampSizePropChanged);
        void Redo_StampSizePropChanged(MarkupsHistory.StampSizePropChanged stampSizePropChanged);

        void Undo_StampVisibilityPropChanged(MarkupsHistory.StampVisibilityPropChanged regularPinVisibilityPropChanged);
        void Redo_StampVisibilityPropChanged(MarkupsHistory.StampVisibilityPropChanged regularPinVisibilityPropChanged);

        void Undo_RegularPinSizePropChanged(MarkupsHistory.RegularPinSizePropChanged regularPinSizePropChanged);
        void Redo_RegularPinSizePropChanged(MarkupsHistory.RegularPinSizePropChanged regularPinSizePropChanged);
        void Undo_RegularPinVisibilityPropChanged(MarkupsHistory.RegularPinVisibilityPropChanged regularPinVisibilityPropChanged);
        void Redo_RegularPinVisibilityPropChanged(MarkupsHistory.RegularPinVisibilityPropChanged regularPinVisibilityPropChanged);
        /// <summary>
        /// Callout border visibility uses its own entry type, separate from the stamp and pin
        /// visibility entries.
        /// </summary>
        void Undo_CalloutBorderVisibilityPropChanged(MarkupsHistory.CalloutBorderVisibilityPropChanged calloutBorderVisibilityPropChanged);
        void Redo_CalloutBorderVisibilityPropChanged(MarkupsHistory.CalloutBorderVisibilityPropChanged calloutBorderVisibilityPropChanged);
        /// <summary>
        /// Crop areas use CropAreaChangedElem and CropAreaCreatedElem here, while IHistorySaver
        /// records them through SaveCropAreaHistoryElement with a CropAreaHistoryElem.
        /// </summary>
        void Undo_CropAreaChanged(MarkupsHistory.CropAreaChangedElem element);
        void Redo_CropAreaChanged(MarkupsHistory.CropAreaChangedElem element);

        void Undo_CropAreaCreated(MarkupsHistory.CropAreaCreatedElem cropAreaCreated);
        void Redo_CropAreaCreated(MarkupsHistory.CropAreaCreatedElem cropAreaCreated);
    }
}
