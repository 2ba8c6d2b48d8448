/*
 * Groups Unity's five EventSystems drag-and-drop callbacks, from potential drag to drop, into one
 * controller contract; each callback receives the PointerEventData.
 */
using UnityEngine.EventSystems;

public interface IDragableController
{
    void OnInitializePotentialDrag(PointerEventData eventData);
    void OnBeginDrag             (PointerEventData eventData);
    void OnDrag                  (PointerEventData eventData);
    void OnEndDrag               (PointerEventData eventData);
    void OnDrop                  (PointerEventData eventData);
}
