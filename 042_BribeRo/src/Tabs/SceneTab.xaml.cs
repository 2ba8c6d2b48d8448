/*
 * Lets the user merge into an existing CAD scene, create a new one, or relink, and reports the
 * choice through a one-shot callback. Show builds a UiScene for each candidate CAD; a scene is
 * selectable only when the user may merge into it and it has the same CAD type. It then preselects
 * a scene: import plugins need an exact local match, other hosts take the most similar scene. Each
 * button and the window close take the stored callback, clear it and then call it, so Show gets at
 * most one answer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using PellaTia;
using BribeRo.Tabs.Overrides;
using vim;
using ralveto;
using static ralveto.Project;

namespace BribeRo.Tabs;

public partial class SceneTab
{
    public class ShowArgs
    {
        public Project Project { get; set; }
        public List<Cad> CandidateCads { get; set; }
        public DorviLin.AppType CadAppType { get; set; }
        public string CadModelName { get; set; }
    }

    /// <summary>
    /// Backs SceneList and is cleared and refilled on every Show.
    /// </summary>
    private readonly ObservableCollection<UiScene> _cadScenes = new();

    public SceneTab()
    {
        InitializeComponent();
        ResizableTabOverride.ApplyTo(this);
    }

    internal AnswerDelegate Answer { get; set; }

    public void Show(ShowArgs args, AnswerDelegate answer)
    {
        Answer = answer;

        var hostAppId = Scheduler.Library.Converters.HostAppId(args.CadAppType);

        _cadScenes.Clear();
        SceneList.ItemsSource = _cadScenes;
        var cadModelName = args.CadModelName;
        foreach (var candidateCad in args.CandidateCads)
        {
            var enableMergeWithThis = CadSceneCanBeSelectedForMerge(args.Project, hostAppId, cadModelName, candidateCad, out var userHasRightsToMergeCad, out var isSameCadType);
            var uiScene = new UiScene(candidateCad, enableMergeWithThis, userHasRightsToMergeCad, isSameCadType);
            _cadScenes.Add(uiScene);
        }

        // Import plugins need an exact, locally imported match; other hosts take the scene with
        // the highest similarity score.
        var selectedIndex = HostApp.IsImportPlugin(hostAppId)
            ? FindRelevantCadSceneIndex(_cadScenes, cadModelName)
            : FindMostRelevantCadSceneIndex(_cadScenes, cadModelName);
        // A new scene can be offered only if the project allows creating either 3D or 2D.
        var enableCreateProject = args.Project.IsEnableCreate3d() || args.Project.IsEnableCreate2d();
        if (selectedIndex >= 0)
        {
            SceneList.IsEnabled = true;
            SceneList.SelectedIndex = selectedIndex;
            SceneExist.IsEnabled = true;
            SceneExist.IsChecked = true;
            SceneNew.IsChecked = false;
        }
        else
        {
            var hasEnabledScenes = _cadScenes.Any(uiScene => uiScene.Enabled);

            // With nothing preselected, the existing-scene option is enabled only if some scene is
            // selectable, and the new-scene choice is checked whenever creation is allowed.
            SceneList.SelectedIndex = -1;
            SceneExist.IsEnabled = hasEnabledScenes;
            SceneExist.IsChecked = !enableCreateProject;
            SceneNew.IsChecked = enableCreateProject;
        }

        SceneNew.IsEnabled = enableCreateProject;

        // Relink is shown only for hosts that are not import plugins.
        var appCanWorkWithMergedData = !HostApp.IsImportPlugin(hostAppId);
        SceneRelink.Visibility = appCanWorkWithMergedData ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    internal void OnWindowClosed()
    {
        if (Answer == null)
        {
            return;
        }

        // The callback is cleared before it is called so a later click or close cannot answer
        // again; closing counts as not going on (nextStep false), but the current selection is
        // still passed.
        var answer = Answer;
        Answer = null;
        var scene = SceneSelected();
        answer(false, scene, false);
    }

    private static bool CadSceneCanBeSelectedForMerge(Project project, HostApp.Id hostAppId, string cadModelName, Cad candidateCad,
        out bool userHasRightsToMergeCad, out bool isSameCadType)
    {
        userHasRightsToMergeCad = UserHasRightsToMergeCad(project, candidateCad);
        isSameCadType = candidateCad.IsSameCadType(hostAppId, cadModelName);

        return userHasRightsToMergeCad && isSameCadType;
    }

    private static bool UserHasRightsToMergeCad(Project project, Cad candidateCad)
    {
        // The user may merge when they can edit this CAD, or when the project grants the general
        // CAD right and the user is the CAD's author; && binds before ||.
        return project.IsEnableEdit(candidateCad) ||
               project.IsEnable(Marker.OP.CAD, true) && UserInfo.IsUserEmailSameAsCurrent(candidateCad.author);
    }

    /// <summary>
    /// Returns the first enabled scene that is locally imported and whose model name matches
    /// exactly, with case counting (ordinal compare), or -1 if there is none.
    /// </summary>
    private static int FindRelevantCadSceneIndex(IReadOnlyList<UiScene> cadScenes, string cadModelName)
    {
        for (var cadIndex = 0; cadIndex < cadScenes.Count; cadIndex++)
        {
            var cadScene = cadScenes[cadIndex];
            if (!cadScene.Enabled)
                continue;

            var cad = cadScene.Item;
            if (!cad.IsLocalImported(null, cadModelName))
                continue;

            if (String.CompareOrdinal(cad.GetModelName(), cadModelName) != 0)
                continue;

            return cadIndex;
        }

        return -1;
    }

    private static int FindMostRelevantCadSceneIndex(IReadOnlyList<UiScene> cadScenes, string cadModelName)
    {
        // Starting at 0 means only scores above zero count. Example: enabled scores 0, 3, 3 give
        // index 1, because a tie does not replace the earlier scene; if all scores are 0 or less,
        // the result is -1.
        var foundCadIndex = -1;
        var foundCadSimilarity = 0;

        for (var cadIndex = 0; cadIndex < cadScenes.Count; cadIndex++)
        {
            var cadScene = cadScenes[cadIndex];
            if (!cadScene.Enabled)
                continue;

            var cadSimilarity = cadScene.Item.GetImportCandidateSimilarity(cadModelName);
            if (cadSimilarity > foundCadSimilarity)
            {
                foundCadSimilarity = cadSimilarity;
                foundCadIndex = cadIndex;
            }
        }

        return foundCadIndex;
    }

    private Cad SceneSelected()
    {
        // Null means create a new scene; it also results when no scene is selected.
        return SceneNew.IsChecked == true ? null : (SceneList.SelectedItem as UiScene)?.Item;
    }

    private void SceneRelinkButton_OnClick(object sender, EventArgs e)
    {
        if (Answer == null)
        {
            return;
        }

        var answer = Answer;
        Answer = null;

        // Relink goes on to the next step with no CAD and the relink flag set.
        answer(true, null, true);
    }

    private void SceneOkButton_OnClick(object sender, EventArgs e)
    {
        if (Answer == null)
        {
            return;
        }

        var answer = Answer;
        Answer = null;
        var scene = SceneSelected();

        answer(true, scene, false);
    }

    private void CancelButton_OnClick(object sender, EventArgs e)
    {
        if (Answer == null)
        {
            return;
        }

        var answer = Answer;
        Answer = null;
        var scene = SceneSelected();

        answer(false, scene, false);
    }

    public delegate void AnswerDelegate(bool nextStep, Cad cad, bool relink);

    private class UiScene
    {
        public UiScene(Cad cad, bool enabled, bool userHasRightsToMergeCad, bool isSameCadType)
        {
            Item = cad;
            Enabled = enabled;
            // The display name prefers the link root's user name and falls back to the model name.
            var cadName = cad.link?.root?.UserName ?? cad.GetModelName();
            // Scenes that cannot be chosen get a lock mark after their name.
            Name = enabled ? cadName : cadName + " 🔒";

            // A missing merge right is reported before a CAD type mismatch; selectable scenes show
            // their model name.
            if (!userHasRightsToMergeCad)
            {
                Tooltip = PellaTia.Resources.Export_NoRightsToMergeCad;
            }
            else if (!isSameCadType)
            {
                Tooltip = PellaTia.Resources.Export_CadTypeIsDifferent;
            }
            else
            {
                Tooltip = cad.GetModelName();
            }
        }

        public Cad Item { get; }
        public string Name { get; }
        public string Tooltip { get; }
        public bool Enabled { get; }
    }
}
