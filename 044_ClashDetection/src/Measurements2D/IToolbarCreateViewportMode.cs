// Written from its callers: the toolbar shown while a viewport is being created.
global using IToolbarCreateViewportMode = Measurements2D.IToolbarCreateViewportMode;
using System;
using UnityEngine.UI;
using UnityEngine;

namespace Measurements2D
{
    public interface IToolbarCreateViewportMode
    {
        void SetCanBeDone(bool value);
        event Action OnButtonDoneClick;
        event Action OnButtonCancelClick;
        void SetIsInputFieldVisible(bool value);
        string EnteredName { get; }
    }
}
