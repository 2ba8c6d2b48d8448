/*
 * View for one queued message: setters fill in its date, read state, severity, source and text,
 * and SetHeights sizes it from a total and a label height. The label style and width let a caller
 * measure text before choosing those heights, and OnDismissClick reports dismissal.
 */
using System;
using ui6;
using UnityEngine;

namespace messagesqueue
{
    public interface IBaseMessageView : IViewPrefab
    {
        event Action OnDismissClick;

        float  minLabelHeight      { get; }
        float  otherElementsHeight { get; }
        void   SetDateTimeText(string dateTimeText);
        void   SetIsRead(bool         value);
        void   SetSeverity(Severity   severity);
        void   SetSourceText(string   localizedText);
        void   SetMessageText(string  localizedText);
        void   SetHeights(float       totalHeight, float labelHeight);
        void   DismissElement_clickCallback();
        GUIStyle GetLabelStyle();
        float    GetLabelWidth();
    }
}
