using System;
using System.Collections.Generic;
using UnityEngine;

namespace markup.create
{
    public interface IMarkupCreationSubMode
    {
        /// <summary>
        /// Handles a markup removed through history rather than by direct deletion.
        /// </summary>
        void HandleDeletingMarkupViaHistory(IEditableMarkup shape);
        /// <summary>
        /// Performs frame actions
        /// </summary>
        void Tick();

        /// <summary>
        /// Perform close action
        /// </summary>
        void Close();

        /// <summary>
        /// Click command
        /// </summary>
        bool Click(Vector2 mouse);

        /// <summary>
        /// Double click command
        /// </summary>
        bool DoubleClick(Vector2 mouse);

        /// <summary>
        /// Track for hover command
        /// </summary>
        bool Hover(Vector2 mouse);

        /// <summary>
        /// Takes the same press point and delta as Drag; the bool result is returned to the caller.
        /// </summary>
        bool DragStart(Vector2 mouseFrom, Vector2 delta);

        /// <summary>
        /// Triggers 1 time only, if drag operation is in progress - receives done flag
        /// </summary>
        /// <param name="canceled">drag done flag, canceled means it was interruped by any way</param>
        void FinishDrag(bool canceled);
        /// <summary>
        /// Called repeatedly between DragStart and FinishDrag with the original press point.
        /// </summary>
        void Drag(Vector2 mouseFrom, Vector2 delta);

        /// <summary>
        /// Tell model if actions should be blocked on mouse down
        /// </summary>
        bool BlockMouseDown(Vector2 mouse);

        /// <summary>
        /// Track for the press on the screen, call if no other actions apply
        /// </summary>
        bool Press(Vector2 mouse);

        /// <summary>
        /// Wheel and ZoomGesture share the center-plus-value form, so either can route to the same
        /// zoom logic.
        /// </summary>
        bool Wheel(Vector2 center, float value);
        bool ZoomGesture(Vector2 center, float value);


        IEditableMarkup GetSelectedMarkup();
        /// <summary>
        /// Returns the markups created by the paste.
        /// </summary>
        List<IEditableMarkup> PasteMarkups();
    }

    /// <summary>
    /// MP is the payload type passed to OnCreated.
    /// </summary>
    public interface ICreatingSubMode<MP> : IMarkupCreationSubMode
    {
        event Action OnInspectorClose;
        event Action OnInspectorDelete;
        event Action<MP> OnCreated;
    }
}
