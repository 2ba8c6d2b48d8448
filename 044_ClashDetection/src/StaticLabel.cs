/*
 * Looks up a text template by key in UserText.dict, localizes it, and writes the result to
 * whichever of a StyleController or iGUIElement is present. Awake first fills missing references
 * from the same GameObject, and the context menu can rerun the translation by hand.
 */
using aux;
using iGUI;
using ui.common;
using UnityEngine;

[ExecuteInEditMode]
public class StaticLabel : MonoBehaviour
{
    [SerializeField] string key = string.Empty;
    [SerializeField] iGUIElement? label = null;
    [SerializeField] StyleController? styleController = null;
    void Awake()
    {
        if (styleController == null) styleController = GetComponent<StyleController>();
        if (label == null) label = GetComponent<iGUIElement>();
        Translate();
    }
    [ContextMenu(nameof(Translate))]
    void Translate()
    {
        if (UserText.dict.TryGetValue(key, out string? template))
        {
            string? translated = Localization.LocalizationImpl.Instance.Localize(template);
            if (styleController != null) styleController.SetText(translated);
            if (label != null) label.label.text = translated;
        }
    }
}
