/*
 * Describes a markup layer that reports its layer type and rect, handles zoom buttons and
 * gestures, ticks, loads or clears markups, fits and refreshes them and re-renders; the generic
 * form adds a typed markups manager.
 */
using UnityEngine;

namespace markup.create
{
    public interface IMarkupLayerBase : IRectProvider, IZoomButtonsHandler
    {
        MarkupLayerType layerType { get; }
        void            Tick();

        IGestureHandler2 handler { get; }
        /// <summary>
        /// rawMarkups defaults to null, so the call can be made with no list.
        /// </summary>
        void             SetMarkups(System.Collections.Generic.List<IRawData> rawMarkups = null);
        void             ClearMarkups();

        /// <summary>
        /// Returns a nullable Vector2, so a layer may give no value.
        /// </summary>
        Vector2? FitMarkupsOnFinish();
        void     RefreshMarkupsRect();
        IUIData  GetAuxData();
        void     RefreshRender();
    }

    public interface IMarkupLayerBase<MARKUP_MANAGER> : IMarkupLayerBase, IRectProvider, IZoomButtonsHandler
    {
        MARKUP_MANAGER markups { get; }
    }
}
