/*
 * Raises onRightClick when this object gets a pointer click with the right button; clicks with
 * other buttons are ignored.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System;

public class RightClickArea : MonoBehaviour, IPointerClickHandler
{
	public event Action onRightClick;

	public void OnPointerClick(PointerEventData eventData) {
		if( eventData.button == PointerEventData.InputButton.Right) {
			onRightClick?.Invoke();
		}
	}
}
