/*
 * Activates standalongElement and deactivates tabletElement on non-tablet devices, and the reverse
 * on tablets; an unset field is skipped.
 */
using UnityEngine;

namespace ui5
{
    public sealed class ResourceChanger : DataChanger
    {
        [Header("Elements")]
        [SerializeField] private GameObject standalongElement;
        [SerializeField] private GameObject tabletElement;

        protected override void ChangeData(bool isTabletDevice)
        {
            standalongElement?.SetActive(!isTabletDevice);
            tabletElement?.SetActive(isTabletDevice);
        }
    }
}
