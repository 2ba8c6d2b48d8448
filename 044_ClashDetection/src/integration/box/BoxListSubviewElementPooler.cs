/*
 * Spawns list rows from a prefab under one parent and recycles them, clearing each row's content
 * before it is recycled.
 */
using System;
using UnityEngine;

namespace integration.box
{
	[Serializable]
	public class BoxListSubviewElementPooler
	{
		[SerializeField] BoxListSubviewElement elementPrefab;
		[SerializeField] RectTransform elementsParent;
		public BoxListSubviewElement Spawn()
		{
			var spawned = elementPrefab.gameObject.Spawn(elementsParent);
			return spawned.GetComponent<BoxListSubviewElement>();
		}
		public void Release(BoxListSubviewElement element)
		{
			element.Clear();
			element.gameObject.Recycle(true);
		}
	}
}
