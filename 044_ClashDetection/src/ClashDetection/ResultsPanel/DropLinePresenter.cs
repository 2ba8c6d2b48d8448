/*
 * Marks the drop position during a column drag with a top line and a bottom line. Both lines move
 * together horizontally while each keeps its own y, and both are switched on or off only when the
 * state changes.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel 
{
	public class DropLinePresenter 
	{
		private RectTransform topLine;
		private RectTransform botLine;
		private bool isActive;

		public DropLinePresenter(RectTransform topLine, RectTransform botLine)
		{
			this.topLine = topLine;
			this.botLine = botLine;
		}

		public void SetPosition(float x)
		{
			topLine.anchoredPosition = new Vector2(x, topLine.anchoredPosition.y);
			botLine.anchoredPosition = new Vector2(x, botLine.anchoredPosition.y);
		}

		public void SetIsActive(bool value)
		{
			if (isActive != value)
			{
				isActive = value;
				botLine.gameObject.SetActive(value);
				topLine.gameObject.SetActive(value);
            }
		}
	}
}
