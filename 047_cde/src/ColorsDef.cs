/*
 * Holds the app's shared static palette as Unity colors built from 0-255 channel triples or
 * 0xRRGGBB integers. It also provides extension methods that map markup color types and marker
 * statuses to colors. Static fields are initialized in declaration order, so entries that reuse
 * earlier ones, such as wb_over and markupColors, find them already set.
 */
using vim;

using ColorType = vim.ColorTypeEnum;
using Vim = vim.Marker;

using System.Collections.Generic;
using aux;
using UnityEngine;
using Color = UnityEngine.Color;

public static class ColorsDef
{
    /// <summary>
    /// Divides each 0-255 channel by 255 with alpha 1, e.g. FromInt(0x1d, 0x6f, 0xed) gives about
    /// (0.114, 0.435, 0.929); inputs above 255 give channels above 1.
    /// </summary>
    public static Color FromInt(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f, 1);
    /// <summary>
    /// Masks out the red, green and blue bytes of a 0xRRGGBB value and scales each to 0-1 with
    /// alpha 1, e.g. 0x3f3f3f gives 63/255, about 0.247, per channel; bits above the lowest 24 are
    /// ignored.
    /// </summary>
    public static Color HexToRGB(int pColor)
    {
        Color pc = new Color();
        pc.r = ((pColor & 0xff0000) >> 16) / 255.0f;
        pc.g = ((pColor & 0xff00) >> 8) / 255.0f;
        pc.b = ((pColor & 0xff)) / 255.0f;
        pc.a = 1f;
        return pc;
    }

    public static Color base_gray = HexToRGB(0x3f3f3f);
    public static Color base_blue = FromInt(0x1d, 0x6f, 0xed);
    public static Color base_light_blue = HexToRGB(0xbbd3f9);
    public static Color base_light_gray = HexToRGB(0xe0e0e0);
    public static Color warningYellow = FromInt(0xfe, 0xcd, 0x00);
    public static Color lightBlueInfo = FromInt(0xcb, 0xde, 0xff);
    public static Color lightRedInfo = FromInt(0xff, 0xb0, 0xb0);
    public static Color redDeadlineText = FromInt(0xd3, 0x27, 0x32);

    public static Color wb_light_white = HexToRGB(0xc8c8c8);
    public static Color old_gb_def = FromInt(178, 178, 178);
    public static Color gb_def = FromInt(222, 222, 222);
    public static Color gb_over = Color.white;
    public static Color gb_dis = HexToRGB(0x616161);
    public static Color old_gb_dis = HexToRGB(0x4d4d4d);
    public static Color bb_def = HexToRGB(0x8c8c8c);
    public static Color bb_over = Color.white;
    public static Color bb_dis = HexToRGB(0x262626);
    public static Color wb_def_old = HexToRGB(0xbbbbbb);
    public static Color wb_def_text_old = HexToRGB(0x4d4d4d);
    public static Color wb_def = FromInt(110, 110, 110);
    /// <summary>
    /// Copies base_blue's value, which works only because base_blue is declared earlier; placed
    /// after this line, it would still read as (0, 0, 0, 0).
    /// </summary>
    public static Color wb_over = base_blue;
    public static Color wb_dis = HexToRGB(0xe6e6e6);
    public static Color wb_def_text = FromInt(74, 74, 74);
    public static Color gb_light_gray = HexToRGB(0x5a5a5a);
    public static Color gb_dark_gray = HexToRGB(0x2b2b2b);

    public static Color statusColorOpen = FromInt(204, 41, 41);
    public static Color statusColorInProgress = FromInt(255, 140, 25);
    public static Color statusColorSolved = FromInt(44, 185, 44);
    public static Color statusColorClosed = FromInt(140, 140, 140);

    /// <summary>
    /// Transparent black, the same value as windowDefaultOverlayColor.
    /// </summary>
    public static Color invisible = new Color(0,0,0,0);
    public static Color notificationGreen = FromInt(0x50, 0xb3, 0x2d);

    public static Color pickerRed = FromInt(234, 10, 10);
    public static Color pickerOrange = FromInt(255, 128, 0);
    public static Color pickerYellow = FromInt(232, 233, 10);
    public static Color pickerGreen = FromInt(22, 188, 23);
    public static Color pickerBlue = FromInt(0, 71, 236);
    public static Color pickerViolet = FromInt(169, 0, 255);

    public static Color stampWhiteBG = new Color(1,1,1, 0.76f);

    /// <summary>
    /// Same RGB as base_blue and objectsTreeRegularIcon, 0x1d6fed, which here comes out of HexToRGB
    /// rather than FromInt.
    /// </summary>
    public static Color selectedIssueStroke = HexToRGB(0x1d6fed).WithAlpha(0.65f);
    public static Color selectedIssueText = HexToRGB(0x0353e9).WithAlpha(0.65f);

    public static Color offlinePurple = FromInt(149, 29, 196);

    public static Color objectsTreeRegularIcon = HexToRGB(0x1d6fed);
    public static Color objectsTreeHiddenIcon = HexToRGB(0xcfcfcf);
    public static Color objectsTreeRequiredIcon = HexToRGB(0xcb37e1);

    public static Color windowWillBeCollapsedColor = Color.red.WithAlpha(0.2f);

    public static Color windowDefaultOverlayColor = Color.black.WithAlpha(.0f);

    #region markup color picker

    public static Color markupPickerRed = FromInt(0xe3, 0x11, 0x29);
    public static Color markupPickerOrange = FromInt(0xfa, 0x81, 0x1c);
    public static Color markupPickerYellow = HexToRGB(0xf9ca00);
    public static Color markupPickerLightGreen = FromInt(0x6d, 0xdc, 0x33);
    public static Color markupPickerDarkGreen = FromInt(0x17, 0x94, 0x27);
    public static Color markupPickerLightBlue = HexToRGB(0x00D4D6);
    public static Color markupPickerDarkBlue = FromInt(0x1d, 0x00, 0xe5);
    public static Color markupPickerViolet = FromInt(0x8a, 0x17, 0xff);
    public static Color markupPickerPink = FromInt(0xef, 0x0f, 0xff);

    /// <summary>
    /// Built from the markupPicker fields declared above, which are therefore already set; a
    /// ColorType missing from this dictionary makes ConvertToColor throw KeyNotFoundException.
    /// </summary>
    public static Dictionary<ColorType, Color> markupColors = new Dictionary<ColorType, Color>()
    {
        { ColorType.White, Color.white },
        { ColorType.Red, markupPickerRed },
        { ColorType.Orange, markupPickerOrange},
        { ColorType.Yellow, markupPickerYellow},
        { ColorType.LightGreen, markupPickerLightGreen},
        { ColorType.Green, markupPickerDarkGreen},
        { ColorType.LightBlue, markupPickerLightBlue },
        { ColorType.Blue, markupPickerDarkBlue },
        { ColorType.Purple, markupPickerViolet },
        { ColorType.Pink, markupPickerPink },
        { ColorType.Black, Color.black },
        { ColorType.CT_NONE, Color.clear }, // no colour: the stamps' text boxes have no fill (StampsHelperShared)
    };

    /// <summary>
    /// A null color falls back to wb_def, the gray (110, 110, 110), without a dictionary lookup.
    /// </summary>
    public static Color ConvertToColor(this ColorType? colorData)
    {
        if (colorData == null)
            return wb_def;

        return colorData.Value.ConvertToColor();
    }

    public static Color ConvertToColor(this ColorType ecolor)
    {
        return markupColors[ecolor];
    }

    #endregion

    /// <summary>
    /// Open, InProgress, Solved and Closed get their status colors; any other value falls through
    /// to black.
    /// </summary>
    public static Color GetStatusColor(this Vim.StatusEnum status)
	{
		switch (status)
		{
			case Vim.StatusEnum.Open:       return statusColorOpen;
			case Vim.StatusEnum.InProgress: return statusColorInProgress;
			case Vim.StatusEnum.Solved:     return statusColorSolved;
			case Vim.StatusEnum.Closed:     return statusColorClosed;
		}

        return Color.black;
	}

}
