/*
 * Pushes an interactable flag to each InteractableBehaviour on this GameObject and its
 * descendants. The walk stops at any child that carries its own UIGroup7 and hands the flag to
 * that group instead. SetInteractable walks the hierarchy only when the stored flag actually
 * changes. OnValidate keeps one group per GameObject and reapplies the serialized flag.
 */
using UnityEngine;

namespace ui7
{
	public class UIGroup7 : MonoBehaviour
	{
		[SerializeField] bool isInteractable = true;
		public bool IsInteractible => isInteractable;

		public void SetInteractable(bool value)
		{
			var prev = isInteractable;
			isInteractable = value;
			// When the value is unchanged nothing is pushed, so any children that were set
			// directly keep their state.
			if (prev != value)
			{
				SetInteractableRecursively(value, transform);
			}
		}

		private void SetInteractableRecursively(bool value, Transform transform)
		{
			foreach (var ib in transform.GetComponents<InteractableBehaviour>())
			{
				ib.SetInteractable(value);
			}

			for (int i = 0; i < transform.childCount; i++)
			{
				Transform child = transform.GetChild(i);
				var childGroup = child.GetComponent<UIGroup7>();
				// A nested group receives the flag through its own SetInteractable, so if it
				// already holds that value, its subtree is left untouched.
				if (childGroup != null)
				{
					childGroup.SetInteractable(value);
				}
				else
				{
					SetInteractableRecursively(value, child);
				}
			}
		}

		void OnValidate()
		{
			//make it possible only 1 per gameobject
			UIGroup7[] scripts = GetComponents<UIGroup7>();
			if (scripts.Length > 1)
			{
				// The instance whose validation finds another group on the same GameObject removes
				// itself.
				DestroyImmediate(this);
				Debug.LogError("You cannot add more than one group per gameobject.");
			}
			else
			{
				// Reapplies the serialized flag to the hierarchy each time the inspector validates
				// the component.
				SetInteractableRecursively(isInteractable, transform);
			}
		}
	}
}
