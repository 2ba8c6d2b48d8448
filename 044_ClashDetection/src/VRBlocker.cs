/*
 * Raises BlockEvent when a motion ray hits nothing, or hits an object outside the blocker object's
 * hierarchy.
 */
using System;
using MotionInput;
using UnityEngine;

public abstract class BlockerBase : MonoBehaviour
{
	public abstract event Action BlockEvent;
}

public sealed class VRBlocker : BlockerBase
{
	[SerializeField]
	private MotionBase _motion;
	[SerializeField]
	private GameObject _blockerObject;

	private readonly UIRaycaster _raycaster = new UIRaycaster();

	public override event Action BlockEvent = () => { };

	private void Awake()
	{
		_motion.MotionEvent += MotionHandler;
	}

	private void MotionHandler(object sender, RayRef data)
	{
		var go = _raycaster.GetObject(data.ray);
		if (!go)
		{
			BlockEvent();
			return;
		}

		var trans = go.transform;
		// Walking up the parents lets a hit on any child of the blocker count as the blocker, so
		// no event is raised.
		while (trans)
		{
			if (Equals(trans.gameObject, _blockerObject))
				return;

			trans = trans.parent;
		}
		BlockEvent();
	}
}
