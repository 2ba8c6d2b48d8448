/*
 * Adds concrete styling to the style controller. It recolors lists of labels and backgrounds from
 * two ColorSets chosen by a color scheme, sets label fonts from a font scheme, and forwards clicks
 * from the area button. A click invokes clickCallback with the caller, then clickCallback2, then
 * each non-null onClick action in order. Awake applies fonts, colors and the current interaction
 * style once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using iGUI;

[ExecuteInEditMode()]
public class iGUIElementController : iGUIStyleController
{
	[HideInInspector]
	public event Action clickCallback2;

	[SerializeField]
	private List<iGUILabel> labelElements = new List<iGUILabel>();

	[SerializeField]
	private List<iGUIElement> backgroundElements = new List<iGUIElement>();

	[SerializeField]
	public ColorSet labelColors = new ColorSet();

	[SerializeField]
	public ColorSet backgroundColors = new ColorSet();

	public iGUIElement container
	{
		get
		{
			if (_container == null)
            {
                _container = GetComponent<iGUIElement>();
			}

			return _container;
		}
	}

	private iGUIElement _container;

	public iGUIAction[] onClick;

	[System.NonSerialized][HideInInspector]
    public iGUIEventCallback clickCallback;

	protected override void Awake()
    {
        base.Awake();
        // Runs after base.Awake, so the area found or assigned there is already wired to restyle
        // on hover and passive changes.
        RefreshAppearence();

		if (area != null)
		{
            area.clickCallback += OnClickAction;
		}
    }

    /// <summary>
    /// Subscribed in Awake only when an area exists, so without one clicks are never forwarded.
    /// </summary>
    private void OnClickAction(iGUIElement caller)
    {
        clickCallback?.Invoke(caller);
		clickCallback2?.Invoke();

		foreach (var action in onClick)
        {
            if (action != null)
            {
                action.act(caller);
            }
		}
	}

	protected override void SetColorScheme(ColorSchemeEnum scheme)
    {
        switch (scheme)
        {
			// None leaves the ColorSets as serialized and skips the style refresh.
			case ColorSchemeEnum.None:
				return;
			case ColorSchemeEnum.OnGray:
                {
					// On gray and on black, labels and backgrounds share the same colors. On white
					// only the default label color differs.
					labelColors.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
                    backgroundColors.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
                }
				break;
            case ColorSchemeEnum.OnWhite:
                {
					labelColors.SetColors(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis);
                    backgroundColors.SetColors(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis);
                }
                break;
			case ColorSchemeEnum.OnBlack:
				{
					labelColors.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
					backgroundColors.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
				}
				break;
        }

        RefreshStyle();
    }

    protected override void SetFontSheme(FontSchemeEnum scheme)
    {
        // With a None scheme the labels keep their current fonts.
        if (fontScheme == FontSchemeEnum.None)
        {
            return;
        }
        switch (scheme)
        {
            case FontSchemeEnum.FontLight14:
                labelElements.ForEach((label) => { SetFont(label, FontsDef.RobotoLight, FontsDef.FontSize14); });
                break;
			case FontSchemeEnum.FontMedium14:
				labelElements.ForEach((label) => { SetFont(label, FontsDef.RobotoMedium, FontsDef.FontSize14); });
				break;
			case FontSchemeEnum.FontBold14:
				labelElements.ForEach((label) => { SetFont(label, FontsDef.RobotoBold, FontsDef.FontSize14); });
				break;
			case FontSchemeEnum.FontRegular14:
				labelElements.ForEach((label) => { SetFont(label, FontsDef.RobotoRegular, FontsDef.FontSize14); });
				break;
            default:
                Debug.LogWarning("unknown font");
                break;
        }
    }

    protected override void SetNormalStyle()
    {
        base.SetNormalStyle();
        // Each state runs the base hook first, then applies the matching color from both sets.
        SetStyle(labelColors.normalColor, backgroundColors.normalColor);
    }

    protected override void SetHoverStyle()
    {
		base.SetHoverStyle();
		SetStyle(labelColors.hoverColor, backgroundColors.hoverColor);
    }

    protected override void SetPassiveStyle()
    {
		base.SetPassiveStyle();
		SetStyle(labelColors.passiveColor, backgroundColors.passiveColor);
    }

    private void SetStyle(Color lableColor, Color backgroundColor)
    {
        // Applies one color to every listed label and one to every listed background. Empty lists
        // do nothing.
        labelElements.ForEach((e) => { e.labelColor = lableColor; });
        backgroundElements.ForEach((e) => { e.backgroundColor = backgroundColor; });
    }
}
