/*
 * Holds a focus command, an optional margins getter and a multicast ready callback for sheet
 * loading. Handlers added through AddSuccessHandler are combined in order, and all of them run on
 * FireReady, which does nothing if none were added.
 */
using amazon.lib;
using System;
using UnityEngine;

namespace loader
{
    public class SheetSuccessHandler : ISheetSuccessHandler
    {
        public AnySheetPresenter.FocusCommand FocusCommand { get; }

        private Func<RectOffset> marginsGetter;
        private Action<SheetFileLoadResult> OnReady;

        public SheetSuccessHandler(AnySheetPresenter.FocusCommand focusCommand, Func<RectOffset> marginsGetter)
        {
            this.FocusCommand = focusCommand;
            this.marginsGetter = marginsGetter;
            this.OnReady = null;;
        }

        RectOffset ISheetSuccessHandler.GetMargins()
        {
            // Without a getter, the margins are a new, zero-filled RectOffset.
            if (marginsGetter != null)
                return marginsGetter();
            return new RectOffset();
        }

        void ISheetSuccessHandler.AddSuccessHandler(Action<SheetFileLoadResult> onReady)
        {
            OnReady += onReady;
        }

        void ISheetSuccessHandler.FireReady(SheetFileLoadResult data)
        {
            OnReady?.Invoke(data);
        }
    }
}
