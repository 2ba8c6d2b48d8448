/*
 * Markup inspector that takes toggles, is shown with a model, raises delete and close requests,
 * and exposes its comboboxes.
 */
using System;
using System.Collections.Generic;

using input2;
using iGUI;

namespace markup
{
    public interface IInspector : IToggleConsumer
    {
        event Action OnDelete;
        event Action OnWantsToBeClosed;

        IInspectorModel Model { get; set; }

        bool IsVisible { get; set; }
        void Show(IInspectorModel model, bool dummyInspector);

        List<iGUIElement> GetComboboxes();

        void ForceRefresh();
    }
}
