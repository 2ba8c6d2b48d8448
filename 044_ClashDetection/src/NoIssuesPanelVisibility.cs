/*
 * Shows the empty-project panel when there are no issues and no scene is open. It re-evaluates on
 * marker loads, adds and deletes, on project and scene changes, and on list syncs, and during a
 * sync it swaps the caption for a loading indicator. It also localizes the caption and shifts the
 * content's right edge by the number of opened panels.
 */
using amazon.lib;
using aux;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;

public class NoIssuesPanelVisibility : MonoBehaviour {
    [SerializeField]
    private GameObject body;
    [SerializeField]
    private RectTransform contentRT;
    [SerializeField]
    private Text caption;
    [SerializeField]
    private GameObject indicator;


    public void Init() {
        Singleton<Markers2>.Instance.OnMarkersLoaded += Refresh;
        Singleton<Markers2>.Instance.OnLoadedProjectChanged += (Project x) => Refresh();
        Singleton<Markers2>.Instance.OnMarkersDeleted += (x) => Refresh();
        Singleton<Markers2>.Instance.OnMarkersAdded += (x) => Refresh();
        Singleton<GUIMarkers>.Instance.OnOpenedPanelsCountChanged += SetCaptionMarginFromRight;

        SceneLoader.Instance.SceneLoaded += Refresh;
        SceneLoader.Instance.SceneClosed += Refresh;

        api.OnSyncList += (ResultInfo arg1, int arg2) => Refresh();

        Localize();
        Localization.LocalizationImpl.Instance.OnLanguageWasChanged += Localize;

        Refresh();

    }

    private void Localize() {
        caption.text = UserText.noIssuesInProject + "\n\n" + UserText.createFirstIssue + "\n\n" + UserText.press_2D_or_3D;
    }

    private void Refresh() {
        var isSceneLoading = LoadedProject.Instance != null && LoadedProject.Instance.IsExistScene();
        // For example, with a scene open and SceneBuilder present, the panel stays hidden even
        // with zero issues.
        var isEmpty = (SceneBuilder.Instance == null || !isSceneLoading) && Singleton<Markers2>.Instance.issues.Count == 0;

        body.SetActive(isEmpty);
        if (isEmpty) {
            bool isLoading = api.IsSyncListExecuting;
            caption.gameObject.SetActive(!isLoading);
            indicator.SetActive(isLoading);
        }
    }

    private void SetCaptionMarginFromRight(int margin) {
        // For example, 2 opened panels set the right offset to -512.
        contentRT.offsetMax = new Vector2(-256 * margin, contentRT.offsetMax.y);
    }
}
