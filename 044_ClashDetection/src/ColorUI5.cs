/*
 * A toggle whose data is a color, stored in and read back from an Image's tint.
 */
using UnityEngine;
using UnityEngine.UI;

public class ColorUI5 : AdvancedToggle5<Color>
{
	[SerializeField]
	private Image image = null;

	public override void SetData(Color color)
	{
		image.color = color;
	}

	public override Color GetData()
	{
		return image.color;
	}
}
