/*
 * Offers wheel events on its ScrollRect to a MultiScrollRect first, and lets the ScrollRect scroll
 * itself only when the MultiScrollRect declines the event.
 */
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MultiScrollRectRedirectOnScroll : MonoBehaviour, IScrollHandler
{
    [SerializeField] private ScrollRect scroll;
    [SerializeField] private MultiScrollRect multiScrollRect;

    public void OnScroll(PointerEventData eventData)
    {
        if (!multiScrollRect.ConsumeOnScrollByScrollRect(scroll, eventData))
        {
            scroll.OnScroll(eventData);
        }
    }
}
