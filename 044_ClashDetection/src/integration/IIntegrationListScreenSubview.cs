/*
 * Integration list entry giving its container, active state and sort label, with Init and Refresh.
 */
using UnityEngine;

namespace integration
{
    public interface IIntegrationListScreenSubview
    {
        RectTransform container { get; }
        bool IsIntegrationActive { get; }
        string IntegrationSortingLabel { get; }

        void Init();

        void Refresh();
    }
}
