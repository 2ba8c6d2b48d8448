/*
 * Groups the parts of one profile text field and switches them together between an editable look
 * and a locked look. Toggle uses one flag to set the container background, the label and default
 * text colour, and the passive and read-only state. It shows the stroke only when locked and the
 * optional clear element only when editable.
 */
using System;
using iGUI;
using UnityEngine;

[Serializable]
public class ProfileTextField : MonoBehaviour
{
    [SerializeField]
    public iGUIPanel container;
    [SerializeField]
    public ui.text.TextControl text;
    [SerializeField]
    public ui.common.Element stroke;
    [SerializeField]
    public ui.common.Element clear;
    [SerializeField]
    public Color disabledBackgroundColor;
    [SerializeField]
    public Color enabledBackgroundColor;

    public void Toggle (bool enabled)
    {
        this.container.backgroundColor = enabled ? this.enabledBackgroundColor : this.disabledBackgroundColor;
        this.text.labelColor = enabled ? Color.black : ColorsDef.gb_def;
        this.text.DefaultTextColor = this.text.labelColor;

        this.text.Passive    = !enabled;
        this.text.readOnly   = !enabled;
        this.stroke.enabled = !enabled;
            
        // Only clear may be left unassigned; container, text and stroke are used without null
        // checks.
        if (this.clear != null) { this.clear.enabled = enabled; }
    }

    public string Value { get { return this.text.Value; } }

    public void SetText(string s) {
        this.text.Value = s;
    }

    public bool IsReadOnly() {
        return this.text.readOnly;
    }
}
