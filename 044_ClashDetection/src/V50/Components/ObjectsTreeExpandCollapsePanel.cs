/*
 * On start, shows the tablet spacers only when the tablet setting is on and sets the panel's
 * height to the shared UI element height.
 */
using UnityEngine;

namespace V50.Components
{
	public class ObjectsTreeExpandCollapsePanel : MonoBehaviour
	{
		[SerializeField]
		private RectTransform[] tabletSpacers;

		private void Start()
		{
			AdjustForCurrentPlatform();
		}

		private void AdjustForCurrentPlatform()
		{
			foreach (var spacer in tabletSpacers)
			{
				spacer.gameObject.SetActive(HelperV5.UseTabletSetting);
			}
			var rectTransform = transform as RectTransform;
			rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, HelperV5.UIElementHeight);
		}
	}
}
