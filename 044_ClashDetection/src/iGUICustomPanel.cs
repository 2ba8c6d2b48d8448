/*
 * Base panel that shows and hides its required iGUIContainer: Select enables it, UnSelect disables
 * it, and subclasses may override these, Enabled and CheckChanges.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIContainer))]
public class iGUICustomPanel : MonoBehaviour
{
    protected iGUIContainer holder;

    protected virtual void Awake()
    {
        holder = GetComponent<iGUIContainer>();
    }

    protected virtual bool Enabled
    {
        set
        {
            holder.setEnabled(value);
        }
        get
        {
            return holder.enabled;
        }
    }

    public virtual void Select()
    {
        Enabled = true;
    }

    public virtual void UnSelect()
    {
        Enabled = false;
    }


    public virtual void CheckChanges()
    {
    }
}
