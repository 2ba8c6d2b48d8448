/*
 * Defines a selection mode for the set picker: it is switched on and off with Activate and
 * Deactivate, receives presenter clicks and input, and ends selection by raising an event with the
 * chosen AppearSet list.
 */
using System;
using System.Collections.Generic;
using vim;

namespace AppSetPicker
{
    public interface IMode
    {
        event Action<List<AppearSet>> OnEndSelectionRequested;
        bool CanEndWithOkButton { get; }
        void Activate();
        void Deactivate();
        void PresenterClicked(SetPresenter presenter);
        void PresenterToggleClicked(SetPresenter presenter);
        void ButtonOkClickHandler();
        void Consume(input2.IReusableData inputData);
    }
}
