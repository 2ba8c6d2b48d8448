// Written from its callers (TooltipOnText): a component that shows the text GetText gives in the
// TooltipManager while the pointer is over it, like StaticTooltip does for a fixed text; an empty
// text shows nothing.
using aux;
using UnityEngine;
using UnityEngine.EventSystems;

public abstract class TooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private bool shown;

    protected virtual void Awake()
    {
    }

    protected abstract string GetText();

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (!enabled)
            return;
        var text = GetText();
        if (string.IsNullOrEmpty(text))
            return;
        shown = true;
        Singleton<TooltipManager>.Instance.Show(text, eventData.position);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Hide();
    }

    protected virtual void OnDisable()
    {
        Hide();
    }

    private void Hide()
    {
        if (!shown)
            return;
        shown = false;
        if (Singleton<TooltipManager>.IsInstantiated())
            Singleton<TooltipManager>.Instance.Hide();
    }
}
