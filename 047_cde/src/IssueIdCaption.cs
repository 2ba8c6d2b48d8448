/*
 * Shows an id in a Text and widens the RectTransform to the text's preferred width plus 12 units.
 */
using UnityEngine;
using UnityEngine.UI;

public class IssueIdCaption : MonoBehaviour
{
	private const float horizontalOffset = 12f;

	[SerializeField] private Text caption;
	[SerializeField] private RectTransform rectTransform;
	
	public void SetCaption(string id)
	{
		caption.text = id;
		float captionWidth = caption.GetPreferredWidth();
		captionWidth += horizontalOffset;
		rectTransform.sizeDelta = new Vector2(captionWidth, rectTransform.sizeDelta.y);
	}
}
