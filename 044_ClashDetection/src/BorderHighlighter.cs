/*
 * Recolours every iGUIPanel under this object with the highlight colour and puts the saved
 * backgrounds back on Restore; Awake must run first so the panel list and backup array exist.
 */
using iGUI;
using ui.common;
using UnityEngine;


public class BorderHighlighter : IHighlighter {
    
    public Color hightlightColor = Color.red;

    iGUIPanel[] targets;
    Color[]     backup;

    void Awake() {
        this.targets = GetComponentsInChildren<iGUIPanel>();
        this.backup = new Color[this.targets.Length];
    }

    public override void HighLight () {
        // Returning early when already highlighted keeps a second call from saving the highlight
        // colour over the original colours.
        if (Hightlighted) { return; }
        int i = 0;
        foreach (var target in targets) {
            backup[i++] = target.backgroundColor;
            target.backgroundColor = hightlightColor;
        }
        Hightlighted = true;
    }

    public override void Restore () {
        int i = 0;        
        foreach (var target in targets) {
            target.backgroundColor = backup[i++];
        }
        Hightlighted = false;
    }
}
