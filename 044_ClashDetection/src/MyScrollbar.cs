/*
 * A Scrollbar that calls the touch action right after its own drag-start handling.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MyScrollbar : Scrollbar
{
	public Action touch = () => { };

	public override void OnBeginDrag(PointerEventData eventData)
	{
		base.OnBeginDrag(eventData);

		touch();
	}
}
