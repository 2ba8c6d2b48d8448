using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Cluster radius stored in PlayerPrefs and bound to a slider. It is kept within 1 to 100, with a
/// default of 35.
/// </summary>
public class ClusterRadiusLogic : IClusterRadiusLogic
{
    public float currentRadius { get; private set; }
    public event Action OnRadiusChanged;

    private Slider slider;

    private float radiusDefault = 35f;
    private float radiusMin = 1f;
    private float radiusMax = 100f;

    private string savedClusterRadiusKey = "clusterRadiusKey";

    public ClusterRadiusLogic()
    {
        var savedValue = PlayerPrefs.GetFloat(savedClusterRadiusKey, radiusDefault);
        // A stored value outside the range, such as 250, loads as 100. The clamped value is not
        // written back.
        currentRadius = Mathf.Clamp(savedValue, radiusMin, radiusMax);
    }

    public void SetSlider(Slider slider)
    {
        this.slider = slider;

        // The listener is added before the range and value are set, so those assignments can
        // already save the value and raise OnRadiusChanged.
        slider.onValueChanged.AddListener((value) => 
        {
            HandleSliderDragEnd();
        });

        slider.minValue = radiusMin;
        slider.maxValue = radiusMax;

        slider.value = currentRadius;
    }

    private void HandleSliderDragEnd()
    {
        // Every value change is saved and raises the event.
        currentRadius = slider.value;
        PlayerPrefs.SetFloat(savedClusterRadiusKey, currentRadius);
        OnRadiusChanged?.Invoke();
    }
}
