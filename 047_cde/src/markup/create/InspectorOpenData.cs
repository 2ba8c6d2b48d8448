/*
 * Carries the close and delete callbacks an inspector opens with; in a default instance both
 * Action fields are null.
 */
using System;

namespace markup.create
{
    public struct InspectorOpenData
    {
        public Action HandleCloseClick;
        public Action HandleDeleteClick;
    }
}
