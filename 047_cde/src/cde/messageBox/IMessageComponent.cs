/*
 * A message box component. Init takes the display mode, width, maximum height and anchor pivot.
 * Refresh sets the type, text, up to three optional buttons and an exit action, all of which
 * default to null.
 */
namespace cde.messageBox;

using System;
using UnityEngine;

public interface IMessageComponent
{
    void Init(MessageComponent.DisplayMode type, float width, float maxHeight, Vector2 anchorPivotPoint);
    void Refresh(MessageComponent.MessageType type, string messageText,
                 ButtonConfig btnConfig1 = null, ButtonConfig btnConfig2 = null, ButtonConfig btnConfig3 = null,
                 Action exitAction = null);
    Color? GetMessageTypeColor(MessageComponent.MessageType type);
    RectTransform GetRectTransform();
}
