/*
 * Holds one link to a sheet together with its reference viewport origin and its markup. Hit
 * testing and bubble placement are delegated to that markup.
 */
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace link
{
    public class LinkToSheet
    {
        public SheetLink link;
        public Vector3d referenceViewportOrigin;
        public markup.LinkMarkupData markup;

        public bool Intersects(Vector2 pos)
        {
            return markup.IsClicked(pos);
        }

        public void GetBubblePosition(Vector2 mousePos, out Vector2 pos, out Vector2? calloutPos)
        {
            markup.GetBubblePosition(mousePos, out pos, out calloutPos);
        }
    }
}
