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

        slider.minValue = radiusMin;
        slider.maxValue = radiusMax;

        slider.value = currentRadius;

        // The listener is added after the range and value are set, so a slider value clamped by
        // the new range does not overwrite and save the loaded radius.
        slider.onValueChanged.AddListener((value) => 
        {
            HandleSliderDragEnd();
        });
    }

    private void HandleSliderDragEnd()
    {
        // Every value change is saved and raises the event.
        currentRadius = slider.value;
        PlayerPrefs.SetFloat(savedClusterRadiusKey, currentRadius);
        OnRadiusChanged?.Invoke();
    }
}
