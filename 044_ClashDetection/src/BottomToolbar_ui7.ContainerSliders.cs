/*
 * Holds the slider row of the bottom toolbar: a reset-cluster-filter toggle, a cluster-radius
 * slider and a markups transparency slider. Init wraps the toggle in its reset logic, and
 * RefreshView shows or hides each part from the connection's view2D flags. GetClusterRadiusLogic
 * hands out a new radius logic bound to the slider on every call.
 */
using System;
using aux;
using static SceneBuilder;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public partial class BottomToolbar_ui7
{
    [Serializable]
    private class ContainerSliders
    {
        public RectTransform Container;

        public ToggleButton6 ToggleResetClusterFilter;
        public GameObject ContainerSliderClusterRadius;
        public Slider SliderClusterRadius;
        public GameObject ContainerSliderTransparency;
        public Slider SliderTransparency;

        private BottomToolbar.ResetClusterFilterButton resetClusterLogic;

        public void Init()
        {
            resetClusterLogic = new BottomToolbar.ResetClusterFilterButton(ToggleResetClusterFilter);
            resetClusterLogic.Init();
        }

        public void RefreshView(BottomToolbar.IConnection connection)
        {
            resetClusterLogic.SetCanBeVisible(connection.view2D.resetClusterCanBeVisible);
            ContainerSliderClusterRadius.SetActive(connection.view2D.clusterRadiusVisible);
            ContainerSliderTransparency.SetActive(connection.view2D.markupsTransparencySliderVisible);
        }

        public IClusterRadiusLogic GetClusterRadiusLogic()
        {
            var logic = new ClusterRadiusLogic();
            logic.SetSlider(SliderClusterRadius);
            return logic;
        }
    }
}
