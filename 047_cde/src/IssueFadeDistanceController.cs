/*
 * Pushes fade distances to shaders for issue and clash labels. Regular issues fade at 220, and
 * clashes fade at the ClashVisibilityDistance setting; both switch to 3000 in map state. The clash
 * distance is also written, squared, into ClashGameObject.ThresholdVisibilitySqr. Map state is
 * read only when a refresh runs, so UpdateOnGoingInOrOurOfMap has to be called after entering or
 * leaving the map. A settings change refreshes only the clash values and then calls
 * DisableScreenshot.Call.
 */
using aux;
using UnityEngine;

public class IssueFadeDistanceController
{
    private const float MAP_FADE_DISTANCE = 3000;
    private const float NOT_CLASHES_FADE_DISTANCE = 220;

    public IssueFadeDistanceController()
    {
        // Refresh runs before any text materials exist, so at this point only global shader values
        // and the clash threshold are set.
        Refresh();
        SettingsServiceBase.Instance.CurrentSettings.OnClashVisibilityDistanceChanged += CurrentSettings_OnClashVisibilityDistanceChanged;
    }

    private static readonly int ClashDistanceId = Shader.PropertyToID("_ClashDistance");
    private static readonly int FadeDistanceId = Shader.PropertyToID("_FadeDistance");
    private Material issueTextMaterial;
    private Material clashTextMaterial;

    public void SetTextMaterials(Material issueText, Material clashText)
    {
        issueTextMaterial = issueText;
        clashTextMaterial = clashText;
        // Refreshes right away, so materials supplied later pick up the current distances.
        Refresh();
    }

    public void UpdateOnGoingInOrOurOfMap()
    {
        Refresh();
    }

    private void CurrentSettings_OnClashVisibilityDistanceChanged()
    {
        var isMap = SingletonShared<IPlatformSpecific>.Instance.IsInMapState();
        RefreshClashIssuesFade(isMap);
        DisableScreenshot.Call();
    }

    private void Refresh()
    {
        var isMap = SingletonShared<IPlatformSpecific>.Instance.IsInMapState();

        RefreshRegularIssuesFade(isMap);
        // Regular issues go first, so the global _FadeDistance holds the regular value, while the
        // clash text material gets the clash distance as its own _FadeDistance override.
        RefreshClashIssuesFade(isMap);
    }

    private void RefreshClashIssuesFade(bool isMap)
    {
        var currDistance = isMap
            ? MAP_FADE_DISTANCE
            : SettingsServiceBase.Instance.CurrentSettings.ClashVisibilityDistance;

        Shader.SetGlobalFloat(ClashDistanceId, currDistance);
        // Stored squared to match ClashGameObject's squared comparison; for example, a distance of
        // 50 gives 2500.
        ClashGameObject.ThresholdVisibilitySqr = currDistance * currDistance;

        // Until SetTextMaterials supplies a material, only the global value and the threshold are
        // updated.
        if (clashTextMaterial != null)
        {
            clashTextMaterial.SetFloat(FadeDistanceId, currDistance);
        }
    }

    private void RefreshRegularIssuesFade(bool isMap)
    {
        var newFadeDistance = isMap ? MAP_FADE_DISTANCE : NOT_CLASHES_FADE_DISTANCE;

        Shader.SetGlobalFloat(FadeDistanceId, newFadeDistance);

        if (issueTextMaterial != null)
        {
            issueTextMaterial.SetFloat(FadeDistanceId, newFadeDistance);
        }
    }
}
