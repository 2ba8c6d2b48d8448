/*
 * Serializable style holders for UI elements, each pairing a color, and in some cases a texture,
 * with the normal, hover, passive or active state. Callers choose which field to apply for the
 * current state.
 */
using UnityEngine;

[System.Serializable]
public class ButtonStyle
{
    public Color normalTextColor = Color.gray;
	public Color hoverTextColor = Color.white;
	public Color activeTextColor = Color.white;
	public Color passiveTextColor = Color.black;

	public Texture2D normalBackground;
	public Texture2D hoverBackground;
	public Texture2D activeBackground;
	public Texture2D passiveBackground;
}


[System.Serializable]
public class ColorSet 
{
	public Color normalColor = Color.white;
	public Color hoverColor = Color.white;
	public Color passiveColor = Color.white;


    /// <summary>
    /// Declaring the three-color constructor removes the implicit parameterless one, so this keeps
    /// new ColorSet() working with the white defaults.
    /// </summary>
    public ColorSet()
    {
    }

	public ColorSet(Color def, Color hover, Color passive)
	{
		normalColor = def;
		hoverColor = hover;
		passiveColor = passive;
	}

	/// <summary>
	/// Overwrites all three state colors in place, in the same order as the constructor.
	/// </summary>
	public void SetColors(Color def, Color hover, Color passive)
	{
		normalColor = def;
		hoverColor = hover;
		passiveColor = passive;
	}

}

[System.Serializable]
public class TextureColorStyle
{
	public Texture2D normalTexture;
	public Texture2D hoverTexture;
	public Texture2D passiveTexture;

	public Color normalColor = Color.white;
	public Color hoverColor = Color.white;
	public Color passiveColor = Color.white;

	public void SetColors(Color def, Color hover, Color passive)
	{
		normalColor = def;
		hoverColor = hover;
		passiveColor = passive;
	}
}
