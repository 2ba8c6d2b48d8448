/*
 * Shortens the label of the attached iGUI element with shortSign so that it fits carrierWidth
 * under currentStyle. Subclasses must assign carrier, currentStyle and carrierWidth, which are not
 * set here. Start creates the GUIContent used for measuring. Update shortens only when the label
 * differs from the text this component last wrote, so its own output is not shortened again.
 * FullLabelText is not set here.
 */
using UnityEngine;

[RequireComponent(typeof(iGUI.iGUIElement))]
public abstract class TextShortener: MonoBehaviour
{
	public string shortSign ="...";
	private string lastLabelText = string.Empty;

	protected iGUI.iGUIElement carrier;
	protected GUIStyle currentStyle;
	protected float carrierWidth;
	private GUIContent shortenedContent;
	
	public string FullLabelText {
		get ;
		protected set ;
	}

	private string GetShortenedLabelText (string fulltext)
	{
		if(string.IsNullOrEmpty(fulltext))
			return string.Empty;

		var count = EstimateVisibleSignsCount (shortenedContent, fulltext, carrierWidth, shortSign, currentStyle);
		
		if(count >= fulltext.Length)
			return fulltext;
		
		return fulltext.Substring (0, count) + shortSign;
	}

	protected virtual void Start ()
	{
		shortenedContent = new GUIContent();
	}

	protected virtual void Update ()
	{
		if(lastLabelText != carrier.label.text)
		{
			carrier.label.text = GetShortenedLabelText(carrier.label.text);
			lastLabelText = carrier.label.text;
		}
	}

	/// <summary>
	/// Removes one character at a time and measures the remainder with the ending appended,
	/// returning the number of characters kept. For example, if "Hello" is too wide but "Hel..."
	/// fits, the result is 3. If nothing fits, the result is 0, and the caller then shows just the
	/// ending.
	/// </summary>
	public static int EstimateVisibleSignsCount (GUIContent content, string text, float width, string ending, GUIStyle pstyle)
	{
		if(string.IsNullOrEmpty(text))
			return 0;
		content.text = text;
		while(NeedToMakeLabelShorter(content, pstyle, width))
		{
			text = text.Substring(0, text.Length-1);
			if(string.IsNullOrEmpty(text))
				break;
			content.text = text+ending;
		}
		return text.Length;
		
	}

	private static bool NeedToMakeLabelShorter (GUIContent content, GUIStyle pstyle, float width)
	{
		if(content == null)
			return false;
		float l1;
		float l2;
		// Compares only the minimum width from CalcMinMaxWidth against the available width.
		pstyle.CalcMinMaxWidth(content, out l1, out l2);
		return l1 > width;
	}
}
