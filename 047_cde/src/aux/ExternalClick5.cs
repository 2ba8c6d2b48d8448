/*
 * Raises OnExternalClick in LateUpdate whenever it has subscribers and
 * UnityHelpersShared.CheckExternalClick returns true for the collected areas. Awake adds the
 * object's own RectTransform as an area, and AddArea adds others.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace aux
{
    public class ExternalClick5 : MonoBehaviour
    {
        [NonSerialized]
        private List<RectTransform> areas = new List<RectTransform>();

        public event Action OnExternalClick;

        private void Awake()
        {
            areas.Add(transform as RectTransform);
        }

        public void AddArea(RectTransform area)
        {
            areas.Add(area);
        }

        private void LateUpdate()
        {
            if (OnExternalClick != null && UnityHelpersShared.CheckExternalClick(areas))
                OnExternalClick();
        }
    }
}
