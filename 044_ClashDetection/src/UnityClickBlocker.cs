/*
 * An empty click handler, so clicks on this object stop here instead of reaching handlers on its
 * parents.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class UnityClickBlocker : MonoBehaviour, IPointerClickHandler
{
	public void OnPointerClick(PointerEventData eventData)
	{

	}
}
