/*
 * Keeps an Area's margin equal to its own base margin plus the sizes of neighbouring Areas.
 * Refresh runs in Start and again whenever a listed neighbour raises OnRectDidRefresh while this
 * component is enabled.
 */
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(Area))]
    public class AutoMarginController : MonoBehaviour
    {
        [SerializeField] RectOffset ownMargin;
        [SerializeField] Area[] leftMarginModifiers;
        [SerializeField] Area[] rightMarginModifiers;
        [SerializeField] Area[] topMarginModifiers;
        [SerializeField] Area[] botMarginModifiers;

        Area holder;

        void Awake()
        {
            holder = GetComponent<Area>();
        }

        void Start()
        {
            Refresh();
        }

        /// <summary>
        /// All four modifier arrays must be assigned, since each is walked without a null check;
        /// subscriptions made here are undone in OnDisable.
        /// </summary>
        void OnEnable()
        {
            if( holder == null )
                holder = GetComponent<Area>();

            foreach( var c in leftMarginModifiers )
                c.OnRectDidRefresh += Refresh;

            foreach( var c in rightMarginModifiers )
                c.OnRectDidRefresh += Refresh;

            foreach( var c in topMarginModifiers )
                c.OnRectDidRefresh += Refresh;

            foreach( var c in botMarginModifiers )
                c.OnRectDidRefresh += Refresh;
        }

        void OnDisable()
        {
            foreach( var c in leftMarginModifiers )
                c.OnRectDidRefresh -= Refresh;

            foreach( var c in rightMarginModifiers )
                c.OnRectDidRefresh -= Refresh;

            foreach( var c in topMarginModifiers )
                c.OnRectDidRefresh -= Refresh;

            foreach( var c in botMarginModifiers )
                c.OnRectDidRefresh -= Refresh;
        }

        void Refresh()
        {
            // Works on a copy so the serialized ownMargin is never changed by repeated refreshes.
            var rect = new RectOffset(ownMargin.left, ownMargin.right, ownMargin.top, ownMargin.bottom);
            
            // Each size is truncated before adding; with a left base of 4 and neighbour widths 20
            // and 30.5, the left margin becomes 4 + 20 + 30 = 54.
            foreach( var c in leftMarginModifiers )
                rect.left += (int)c.positionAndSize.width;

            foreach( var c in rightMarginModifiers )
                rect.right += (int)c.positionAndSize.width;

            foreach( var c in topMarginModifiers )
                rect.top += (int)c.positionAndSize.height;

            foreach( var c in botMarginModifiers )
                rect.bottom += (int)c.positionAndSize.height;

            holder.setMargin(rect);
        }
    }
}
