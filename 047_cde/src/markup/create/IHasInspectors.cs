/*
 * Opens an inspector for the shape being edited: one handler per shape kind, each given the shape
 * and an InspectorOpenData carrying the close and delete callbacks, plus a handler for several
 * shapes at once and CloseInspector. Through IRefreshInspector an implementer also refreshes an
 * inspector that is open.
 */
using System.Collections.Generic;

namespace markup.create
{
    public interface IHasInspectors : IRefreshInspector
    {
        /// <summary>
        /// Arrow and line both take an MPArrow, and rect, text and ellipse all take an MPRect, so
        /// the shape's type alone does not tell which of these handlers to call.
        /// </summary>
        void HandleShowArrow(MPArrow                      shape, bool                   dummyInspector,       InspectorOpenData openData);
        void HandleShowLine(MPArrow                       mPArrow,                      bool                  dummyInspector,       InspectorOpenData openData);
        void HandleShowRect(MPRect                        mPRect,                       bool                  dummyInspector,       InspectorOpenData openData);
        void HandleShowText(MPRect                        shape,                        bool                  dummyInspector,       InspectorOpenData openData);
        void HandleShowEllipse(MPRect                     mPRect,                       bool                  dummyInspector,       InspectorOpenData openData);
        void HandleShowPen(MPPen                          shape,                        bool                  dummyInspector,       InspectorOpenData openData);
        void HandleShowPolygon(MPPolygon                  mPPolyline,                   bool                  dummyInspector,       InspectorOpenData openData);
        void HandleShowPolyline(MPPolyline                jointLine,                    bool                  dummyInspector,       InspectorOpenData openData);
        void HandleShowCallout(MPCallout                  shape,                        bool                  dummyInspector,       InspectorOpenData openData);
        /// <summary>
        /// The pin and stamp handlers take no dummyInspector flag, unlike the shape handlers above.
        /// </summary>
        void HandleShowRegularPin(PinEditableShape        shape,                        InspectorOpenData     openData);
        void HandleShowStampPin(StampEditableShape        shape,                        InspectorOpenData     openData);
        /// <summary>
        /// The shapes arrive as an IEnumerable, which may be a deferred sequence, so walking it
        /// more than once may evaluate it again.
        /// </summary>
        void HandleShowMultishapeInspector(IEnumerable<IEditableMarkup>          shapes,                       InspectorOpenData openData);
        void CloseInspector();
    }
}
