using iGUI;
using UnityEngine;
using UnityEngine.UI;
using ui.common;

#if UNITY_EDITOR
using UnityEditor;

#endif

[ExecuteInEditMode]
public class SchemeChanger : MonoBehaviour
{
    [SerializeField]
    private bool run = false;
    [Space]
    [SerializeField]
    private bool runNew_UI = false;

    private Font fontLight;
    private Font fontRegular;

    private void Awake()
    {
        fontLight = FontsDef.RobotoLight;
        fontRegular = FontsDef.RobotoRegular;

    }

    void Update()
    {
        if (run || runNew_UI)
        {
            TraverseHierarchy(transform);
            run = false;
            runNew_UI = false;

            DestroyImmediate(this);
        }
    }
    private void TraverseHierarchy(Transform t)
    {
        var blocker = t.GetComponent<SchemeChangeBlocker>();
        if (blocker != null)
        {
            DestroyImmediate(blocker);
            return;
        }

        foreach (Transform child in t.transform)
        {
            if (run)
            {
                ChangeElementScheme(child);
            }
            else if (runNew_UI)
            {
                ChangeElementScheme5(child);
            }

            TraverseHierarchy(child);
        }
    }

    void ChangeElementScheme5(Transform t)
    {
        var textComp = t.GetComponent<UnityEngine.UI.Text>();
        if (textComp != null)
        {
            textComp.color = ChangeColor2(textComp.color, ColorsDef.old_gb_def, ColorsDef.gb_def, t);
            textComp.font = ChangeFontToRegular(textComp.font);
        }

        var imageComp = t.GetComponent<UnityEngine.UI.Image>();
        if (imageComp != null)
        {
            imageComp.color = ChangeColor2(imageComp.color, ColorsDef.old_gb_def, ColorsDef.gb_def, t);
        }
    }

    void ChangeElementScheme(Transform t)
    {
        var label = t.GetComponent<iGUILabel>();
        if (label != null)
        {
            if (ChangeColor(ref label.labelColor, ColorsDef.old_gb_def, ColorsDef.gb_def, t))
                label.style.font = ChangeFontToRegular(label.style.font);
        }

        var panel = t.GetComponent<iGUIPanel>();
        if (panel != null)
        {
            ChangeColor(ref panel.backgroundColor, ColorsDef.old_gb_def, ColorsDef.gb_def, t);
            if (ChangeColor(ref panel.labelColor, ColorsDef.old_gb_def, ColorsDef.gb_def, t))
                panel.style.font = ChangeFontToRegular(panel.style.font);
        }

        var styleC = t.GetComponent<iGUIStyleController>();
        if (styleC != null)
        {
            styleC.Apply();
        }

        var commonElem = t.GetComponent<Element>();
        if (commonElem != null)
        {
            ChangeColor(ref commonElem.backgroundColor, ColorsDef.old_gb_def, ColorsDef.gb_def, t);
            if (ChangeColor(ref commonElem.labelColor, ColorsDef.old_gb_def, ColorsDef.gb_def, t))
                commonElem.Style.font = ChangeFontToRegular(commonElem.Style.font);

            var scheme_cont = t.GetComponent<SchemeController>();
            {
                if (scheme_cont != null && scheme_cont.ColorScheme == ColorSchemeEnum.red &&
                    scheme_cont.FontScheme == FontSchemeEnum.FontLight14)
                    scheme_cont.FontScheme = FontSchemeEnum.FontRegular14;
            }

            var style_cont = t.GetComponent<StyleController>();
            if (style_cont != null)
            {
                ChangeColor(ref style_cont.styleData.normal.background, ColorsDef.old_gb_def, ColorsDef.gb_def, t);
                ChangeColor(ref style_cont.styleData.passive.background, ColorsDef.old_gb_dis, ColorsDef.gb_dis, t);
                if (ChangeColor(ref style_cont.styleData.normal.text, ColorsDef.old_gb_def, ColorsDef.gb_def, t))
                {
                    ChangeColor(ref style_cont.styleData.passive.text, ColorsDef.old_gb_dis, ColorsDef.gb_dis, t);
                    style_cont.styleData.font = ChangeFontToRegular(style_cont.styleData.font);
                }

                style_cont.Apply();
            }

            var tstyle_cont = t.GetComponent<ToggleStyleController>();
            if (tstyle_cont != null)
            {
                ChangeColor(ref tstyle_cont.styleData.normal.background, ColorsDef.old_gb_def, ColorsDef.gb_def, t);
                ChangeColor(ref tstyle_cont.styleData.passive.background, ColorsDef.old_gb_dis, ColorsDef.gb_dis, t);
                if (ChangeColor(ref tstyle_cont.styleData.normal.text, ColorsDef.old_gb_def, ColorsDef.gb_def, t))
                {
                    ChangeColor(ref tstyle_cont.styleData.passive.text, ColorsDef.old_gb_dis, ColorsDef.gb_dis, t);
                    tstyle_cont.styleData.font = ChangeFontToRegular(tstyle_cont.styleData.font);
                }

                ChangeColor(ref tstyle_cont._styleData1.normal.background, ColorsDef.old_gb_def, ColorsDef.gb_def, t);
                ChangeColor(ref tstyle_cont._styleData1.passive.background, ColorsDef.old_gb_dis, ColorsDef.gb_dis, t);
                if (ChangeColor(ref tstyle_cont._styleData1.normal.text, ColorsDef.old_gb_def, ColorsDef.gb_def, t))
                {
                    ChangeColor(ref tstyle_cont._styleData1.passive.text, ColorsDef.old_gb_dis, ColorsDef.gb_dis, t);
                    tstyle_cont._styleData1.font = ChangeFontToRegular(tstyle_cont._styleData1.font);
                }

                tstyle_cont.Apply();
            }
        }
    }

    private Font ChangeFontToRegular(Font oldFont)
    {
        if (oldFont == fontLight)
            return fontRegular;
        return oldFont;
    }

    private bool ChangeColor(ref Color val, Color fromColor, Color toColor, Component comp)
    {
        if (val == fromColor)
        {
            val = toColor;
            return true;
        }

        // подозрительное совпадение
        if (Mathf.Abs(val.r - fromColor.r) + Mathf.Abs(val.g - fromColor.g) + Mathf.Abs(val.b - fromColor.b) +
            Mathf.Abs(val.a - fromColor.a) < 0.1f)
        {
            Debug.LogWarning(Mathf.RoundToInt(255 * val.r) + " " + Mathf.RoundToInt(255 * val.g) + " " +
                             Mathf.RoundToInt(255 * val.b) + " close match detected " +
                             aux.UnityHelpersShared.FullName(comp));

            val = toColor;
            return true;
        }

        return false;
    }

    private Color ChangeColor2(Color val, Color fromColor, Color toColor, Component comp)
    {
        if (val == fromColor)
        {
            return toColor;
        }

        // подозрительное совпадение
        if (Mathf.Abs(val.r - fromColor.r) + Mathf.Abs(val.g - fromColor.g) + Mathf.Abs(val.b - fromColor.b) +
            Mathf.Abs(val.a - fromColor.a) < 0.1f)
        {
            Debug.LogWarning(Mathf.RoundToInt(255 * val.r) + " " + Mathf.RoundToInt(255 * val.g) + " " +
                             Mathf.RoundToInt(255 * val.b) + " close match detected " +
                             aux.UnityHelpersShared.FullName(comp));

            return toColor;
        }

        return val;
    }
}
