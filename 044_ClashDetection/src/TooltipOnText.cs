/*
 * Supplies a caption's text as tooltip text. By default this happens only when the text is cut
 * off, either because fewer characters are visible than the text holds or because a ZText reports
 * itself shortened.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class TooltipOnText : TooltipTrigger
{
    [SerializeField] Text caption;
    [SerializeField] bool showOnlyIfShorten = true;
    

    protected override void Awake()
    {
        base.Awake();
    }

    protected override string GetText()
    {
        // Without a caption or text generator there is no tooltip text.
        if (caption == null || caption.cachedTextGenerator == null)
            return string.Empty;

        if (!showOnlyIfShorten)
            return caption.text;

        if (caption.cachedTextGenerator.characterCountVisible < caption.text.Length)
            return caption.text;

        if (!((caption as ZText)?.IsShorten ?? false))
            return string.Empty;

        return caption.text;
    }
}
