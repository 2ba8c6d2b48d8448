/*
 * Applies the sizes chosen by SizeChanger to a LayoutElement. Each width or height is written to
 * both the minimum and the preferred value, so layout groups treat it as both the lower bound and
 * the preferred size.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	[RequireComponent(typeof(LayoutElement))]
	public sealed class LayoutChanger : SizeChanger
	{
		private LayoutElement layoutElement;

		protected override void Start()
		{
			this.layoutElement = this.GetComponent<LayoutElement>();
			// The LayoutElement is fetched before base.Start runs, so the size setters have a
			// target from the start.
			base.Start();
		}

		protected override void ChandeWidth(float value)
		{
			this.layoutElement.minWidth = value;
			this.layoutElement.preferredWidth = value;
		}

		protected override void ChandeHeight(float value)
		{
			this.layoutElement.minHeight = value;
			this.layoutElement.preferredHeight = value;
		}


		private void OnValidate()
		{
			// The reference is also refreshed on inspector edits, outside play-mode Start.
			this.layoutElement = this.GetComponent<LayoutElement>();
		}
	}
}
