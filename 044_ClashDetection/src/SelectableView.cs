/*
 * Row view for selectable lists. It shows the item's name on its button, sets the animator to
 * state 1 when selected and 0 otherwise, and places itself y units down from its anchor.
 */
using iGUI;
using UnityEngine;
using UnityEngine.UI;
using ui5;

public class SelectableView : MonoBehaviour, IView5
{
    [SerializeField] RectTransform rect;
    [SerializeField] MultiStateAnimator multistate;
    public TextButton5 btn;

    public virtual bool reparentOnRecycle => true;

    public void ResetEvents()
    {
        btn.onClick.RemoveAllListeners();
    }

    public void Repaint(float y)
    {
        rect.anchoredPosition = new Vector2(0, -y);
    }

    public virtual void Refresh(IGotName data, bool selected = false)
    {
        btn.text = data.nameStr;
        multistate.SetState(selected ? 1 : 0);
    }
}
