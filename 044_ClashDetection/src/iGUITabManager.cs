/*
 * Base for a tab strip whose tabs and panels are paired by index. Setting ActiveTabId selects the
 * tab and panel at that index and unselects the previous ones. Visibled shows or hides the iGUI
 * element on this object, which Awake must fetch first.
 */
using iGUI;
using UnityEngine;

[RequireComponent (typeof(iGUIElement))]
public abstract class iGUITabManager : MonoBehaviour
{
    public bool Visibled {
        get { return holder.enabled; }
        set {
            if (holder.enabled == value) { return; }
            holder.setEnabled (value);
        }
    }

    int activeTabId = -1;
    public int ActiveTabId {
        get { return activeTabId; }
        set {
            // An index past the end of either array logs a warning and leaves the current
            // selection unchanged.
            if (tabs.Length <= value || panels.Length <= value) { DebugConsole.LogWarning ("Initialize tabs and panels!"); return;}
            activeTabId = value; ActiveTab = tabs [activeTabId]; ActivePanel = panels [activeTabId];
        }
    }

    iGUICustomTab activeTab;
    public iGUICustomTab ActiveTab {
        get { return activeTab; }
        private set {
            // UnSelect runs only when switching to a different tab; reselecting the same tab just
            // calls Select again.
            if (activeTab != null && activeTab != value) { activeTab.UnSelect (); }
            activeTab = value;
            if (activeTab != null) { activeTab.Select (); }
        }
    }

    iGUICustomPanel activePanel;
    public iGUICustomPanel ActivePanel {
        get { return activePanel; }
        private set {
            if (activePanel != null && activePanel != value) { activePanel.UnSelect (); }
            activePanel = value;
            if (activePanel != null) { activePanel.Select (); }
        }
    }

    public iGUICustomTab[] tabs;
    public iGUICustomPanel[] panels;

    public iGUIElement holder { get; private set; }

    protected virtual void Awake ()
    {
        holder = GetComponent<iGUIElement>();
    }

    public iGUICustomPanel GetPanel (int index)
    {
        if (panels.Length <= index) { DebugConsole.LogWarning ("Initialize panels!"); return null;}

        return panels[index];
    }
}
