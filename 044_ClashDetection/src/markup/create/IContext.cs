/*
 * Context handed to markup creation and editing code, combining edit-mode, front-markup, hover,
 * mouse transform, inspector and history interfaces with the toolbar, pixel width, click strategy
 * and the sheet, markup and current layers.
 */
using UnityEngine;

using ralveto;
using static markup.create.OpenData;

namespace markup.create
{
    public interface IContext : IManagerEditMode<IEditableMarkup>, IGetFrontMarkup<IEditableMarkup>, IHoverable,
        IMarkupMouseTransformer, IHasInspectors, IRefreshInspector, IHistorySaver
    {
        EditMarkupsToolbar toolbar { get; }

        float pixelWidth { get; }
        ClickStrategy<IEditableMarkup> clickStrategy { get; }

        SheetLayer sheetLayer { get; }
        IMarkupLayer markupsLayer { get; }
        IMarkupLayer currentLayer { get; }

        IUIData GetAuxData();

        void RefreshCurrentLayer(IMarkupLayer layer);
        void AddMarkup(IEditableMarkup shape);
        void RemoveMarkup(IEditableMarkup shape);
        Vector2 TryScrollOnScreenBorder(Vector2 mouse);
        void SetSelectionArea(bool enabled, Vector2 startPoint, Vector2 endPoint);
        /// <summary>
        /// Nullable, so null stands for no positioning mode being enabled.
        /// </summary>
        PositionMode? enabledPositioning { get; set; }
    }
}
