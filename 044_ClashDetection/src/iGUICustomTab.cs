/*
 * Base tab tied to a toggle button: clicking the button calls Select, which sets the button's
 * state to 1, and UnSelect sets it to 0.
 */
using iGUI;
using UnityEngine;

public abstract class iGUICustomTab : MonoBehaviour
{
    public iGUIToggleButtonExtented button;
    public iGUITabManager manager;


    public bool Passive
    {
        set
        {
            if (button != null)
            {
                button.Passive = value;
            }
        }
        get
        {
            // With no button the tab counts as passive, so Select and UnSelect return false
            // without touching the button.
            if (button)
            {
                return button.Passive;
            }
            return true;
        }
    }

    protected virtual void Awake()
    {
        if (button != null)
        {
            button.clickCallback += delegate (iGUIElement caller)
            {
                Select();
            };
        }
    }

    public virtual bool Select()
    {
        if (Passive)
        {
            return false;
        }
        button.CurrentState = 1;
        return true;
    }

    public virtual bool UnSelect()
    {
        if (Passive)
        {
            return false;
        }
        button.CurrentState = 0;
        return true;
    }
}
