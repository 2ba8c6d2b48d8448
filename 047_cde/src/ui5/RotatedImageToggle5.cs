/*
 * Toggle that, after the base view refresh, rotates a RectTransform (this object's own by default)
 * to the on or off Euler angles set in the inspector.
 */
using UnityEngine;

namespace ui5
{
	public class RotatedImageToggle5 : ImageToggle5
	{
		[SerializeField, Header("Rotation")] private RectTransform rotationBody;
		[SerializeField] private Vector3 offRotation;
		[SerializeField] private Vector3 onRotation;
		
		protected override void Awake()
		{
			base.Awake();
			if (rotationBody == null)
			{
				rotationBody = GetComponent<RectTransform>();
			}
		}

		protected override void RefreshView()
		{
			base.RefreshView();
			rotationBody.localRotation = _state ? Quaternion.Euler(onRotation) : Quaternion.Euler(offRotation);
		}
	}
}
