/*
 * Applies a tablet-or-desktop height to a set of UI elements: on Awake it reads the shared tablet
 * flag once and hands it to each adjuster in the serialized list, and each adjuster subclass
 * chooses its own size from that flag.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ui7
{
    public sealed class AdjustHeightForDifferentDevicesActivator : MonoBehaviour
    {
        [SerializeField] private List<BaseDeviceHeightAdjuster> adjustHeightComponents;


        private void Awake()
        {
            AdjustHeight(RuntimePropertiesShared.IsTablet.Value);
        }

        private void AdjustHeight(bool isTablet)
        {
            foreach (var adjustHeightComponent in adjustHeightComponents)
            {
                adjustHeightComponent.AdjustHeight(isTablet);
            }
        }
    }

    public abstract class BaseDeviceHeightAdjuster : MonoBehaviour
    {
        public abstract void AdjustHeight(bool isTablet);
    }
}
