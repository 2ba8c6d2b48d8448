/*
 * Classifies how rectangle A relates to rectangle B and clips A to B when they only partly
 * overlap.
 */
using UnityEngine;

namespace markup.create {
    public static class CreateSheetPortHelper {
        public enum eRectIntersection {
            EMPTY,
            PARTIAL,
            FULL_OVERLAY,
            CONTAINS_B
        }

        /// <summary>
        /// Inter starts as a copy of A and is narrowed only in the PARTIAL case, so EMPTY,
        /// FULL_OVERLAY and CONTAINS_B all return A unchanged. Rects that merely touch count as
        /// overlapping. For example, A (0,0,4,4) and B (2,2,4,4) give PARTIAL, with Inter spanning
        /// (2,2) to (4,4).
        /// </summary>
        public static eRectIntersection ClampRect_A_by_B(Rect A, Rect B, out Rect Inter) {
            Inter = new Rect(A);

            // no intersection
            if (A.xMax < B.xMin)
                return eRectIntersection.EMPTY;
            if (A.xMin > B.xMax)
                return eRectIntersection.EMPTY;
            if (A.yMax < B.yMin)
                return eRectIntersection.EMPTY;
            if (A.yMin > B.yMax)
                return eRectIntersection.EMPTY;

            // full overlay
            if (B.xMax >= A.xMax && B.yMax >= A.yMax && B.xMin <= A.xMin && B.yMin <= A.yMin)
                return eRectIntersection.FULL_OVERLAY;

            if (A.xMax >= B.xMax && A.yMax >= B.yMax && A.xMin <= B.xMin && A.yMin <= B.yMin)
                return eRectIntersection.CONTAINS_B;

            // processing
            Inter.xMax = Mathf.Min(A.xMax, B.xMax);
            Inter.yMax = Mathf.Min(A.yMax, B.yMax);
            Inter.xMin = Mathf.Max(A.xMin, B.xMin);
            Inter.yMin = Mathf.Max(A.yMin, B.yMin);

            return eRectIntersection.PARTIAL;
        }
    }
}
