/*
 * Adds an Interactable flag to a multi-state component by passing it to the CanvasGroup cached in
 * Awake; before that, reads give false and writes are ignored.
 */
using UnityEngine;

namespace ui5
{
	[RequireComponent(typeof(CanvasGroup))]
	public class InteractableMuiltiState5 : MultiState5
	{
		private CanvasGroup canvasGroup;

		public bool Interactable
		{
			get => canvasGroup != null && canvasGroup.interactable;

			set
			{
				if (canvasGroup != null)
				{
					canvasGroup.interactable = value;
				}
			}
		}
		
		protected override void Awake()
		{
			base.Awake();
			canvasGroup = GetComponent<CanvasGroup>();
		}
	}
}
