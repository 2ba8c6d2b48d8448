/*
 * Casts a world-space ray against the current event system's UI raycasters and reports the first
 * hit, either as a RaycastHit with point and normal or as the hit GameObject. Both public methods
 * share one result list: the static Raycast fills it, and the first item is taken before the list
 * is emptied.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MotionInput
{
	public sealed class UIRaycaster
	{
		private readonly List<RaycastResult> buffer = new List<RaycastResult>();

		public bool Raycast(Ray ray, out RaycastHit hit)
		{
			if (!Raycast(ray, buffer))
			{
				hit = default;
				return false;
			}

			RaycastResult result = ExtractFirstItemFromBuffer();
			hit = new RaycastHit
			{
				point = result.worldPosition,
				normal = result.worldNormal
			};

			return true;
		}

		public GameObject GetObject(Ray ray)
		{
			if (!Raycast(ray, buffer))
			{
				return null;
			}

			return ExtractFirstItemFromBuffer().gameObject;
		}

		private static bool Raycast(Ray ray, List<RaycastResult> results)
		{
			results.Clear();
			EventSystem currentEventSystem = EventSystem.current;

			// A missing event system or hidden VR GUI means no hit, and the list has already been
			// cleared.
			if (currentEventSystem == null || !VRGUI.IsGUIVisible())
			{
				return false;
			}

			OVRPointerEventData eventData = new OVRPointerEventData(currentEventSystem)
			{
				worldSpaceRay = ray
			};

			currentEventSystem.RaycastAll(eventData, results);

			return results.Count > 0;
		}

		private RaycastResult ExtractFirstItemFromBuffer()
		{
			// The first entry is the one RaycastAll ordered first; clearing keeps the list empty
			// between calls.
			RaycastResult result = buffer[0];
			buffer.Clear();
			return result;
		}
	}
}
