/*
 * Layout element that reports a label's preferred width and/or height as both its min and
 * preferred size, for the axes switched on by fixWidth and fixHeight.
 */
namespace ui6
{
	using UnityEngine;
	using UnityEngine.UI;

	public class FixedLabelLayoutElement : MonoBehaviour, ILayoutElement
	{
		[SerializeField]
		private int _layoutPriority = 1;
		[SerializeField]
		private Text label;
		[SerializeField]
		private bool fixWidth = false;
		[SerializeField]
		private bool fixHeight = false;

		/// <summary>
		/// -1 leaves an axis unset, also when no label is assigned; flexible sizes are always 0.
		/// </summary>
		public float minWidth => fixWidth ? (label?.preferredWidth ?? -1) : -1;
		public float preferredWidth => fixWidth ? (label?.preferredWidth ?? -1) : -1;
		public float flexibleWidth => 0;
		public float minHeight => fixHeight ? (label?.preferredHeight ?? -1) : -1;
		public float preferredHeight => fixHeight ? (label?.preferredHeight ?? -1) : -1;
		public float flexibleHeight => 0;
		public int layoutPriority => _layoutPriority;

		public void CalculateLayoutInputHorizontal()
		{
			/* Not needed */
		}

		public void CalculateLayoutInputVertical()
		{
			/* Not needed */
		}
	}
}
