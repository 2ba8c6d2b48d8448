/*
 * Builds the choices for merging into an existing scene or creating a new one. Each candidate cad
 * becomes a SceneItem that is enabled, and carries its cad, only when the user has merge rights
 * and the cad type matches the host app and model name. The constructor preselects an item, by
 * exact model name when vim.HostApp.IsImportPlugin accepts the host id and by highest import
 * similarity otherwise, then derives which option starts checked. SelectedItem and
 * ExistingSceneOptionChecked together drive ProceedIsEnabled.
 */
using SharedGui.ViewModels;
using System.Collections.ObjectModel;

namespace SharedGui.Scheduler.ViewModels
{
    /// <summary>
    /// The view model used for the 'Select scene' form
    /// </summary>
    public class SelectSceneViewModel : BaseViewModel
    {
        private SceneItem? _selectedItem;
        private bool _existingSceneOptionChecked;

        /// <summary>
        /// Represents a value indicating whether the export has existing scenes to select to merge.
        /// </summary>
        public bool HasScenesToSelect { get; init; }
        public bool NewSceneOptionEnabled { get; init; }
        public bool BackAllowed { get; init; }

        /// <summary>
        /// Null whenever the new-scene option is chosen, even if an item is still selected.
        /// </summary>
        public ralveto.Project.Cad? SelectedCad =>
            ExistingSceneOptionChecked ? SelectedItem?.Cad : null;

        public SceneItem? SelectedItem
        {
            get => _selectedItem;
            set
            {
                // If item is null, the OK button must be disabled
                SetField(ref _selectedItem, value);
                // ProceedIsEnabled is computed, so its change is raised by hand here and in
                // ExistingSceneOptionChecked.
                OnPropertyChanged(nameof(ProceedIsEnabled));
            }
        }

        public bool ExistingSceneOptionChecked
        {
            get => _existingSceneOptionChecked;
            set
            {
                // If this option isn't checked, the OK button must be enabled
                SetField(ref _existingSceneOptionChecked, value);
                OnPropertyChanged(nameof(ProceedIsEnabled));
            }
        }

        public ObservableCollection<SceneItem> ScenesItems { get; set; }

        /// <summary>
        /// Example: option unchecked gives true with or without a selection; option checked with no
        /// selected item gives false.
        /// </summary>
        public bool ProceedIsEnabled => !ExistingSceneOptionChecked || SelectedItem != null;

        public SelectSceneViewModel(ralveto.Project project, IReadOnlyList<ralveto.Project.Cad> candidateCads,
            DorviLin.AppType cadAppType, string cadModelName, bool backAllowed)
        {
            // The host id decides both the cad type check for each item and the preselection
            // strategy below.
            var hostAppId = DorviLin.Converters.HostAppId(cadAppType);
            ScenesItems = new ObservableCollection<SceneItem>(
                GetScenesItems(project, candidateCads, hostAppId, cadModelName));

            // Must run before ExistingSceneOptionChecked is set, since that value depends on
            // SelectedItem. Only enabled items carry a Cad, so preselection can only pick an
            // enabled item.
            SelectedItem =
                vim.HostApp.IsImportPlugin(hostAppId) ? FindRelevantSceneItem(ScenesItems, cadModelName)
                : FindMostRelevantSceneItem(ScenesItems, cadModelName);
            HasScenesToSelect = ScenesItems.Any(uiScene => uiScene.Enabled);
            
            // Also needed before the checked option is derived below.
            NewSceneOptionEnabled = project.IsEnableCreate3d() || project.IsEnableCreate2d();
            // If there are no active options ("Create New", it must be checked by default)
            ExistingSceneOptionChecked = SelectedItem != null || !NewSceneOptionEnabled;

            BackAllowed = backAllowed;
        }

        public class SceneItem
        {
            public string Name { get; init; } = string.Empty;
            public string Tooltip { get; init; } = string.Empty;
            public bool Enabled { get; init; }

            /// <remarks>
            /// Not <c>null</c> if <see cref="Enabled"/> is <c>true</c>; otherwise <c>null</c>.
            /// </remarks>
            public ralveto.Project.Cad? Cad { get; init; }
        }

        private static IEnumerable<SceneItem> GetScenesItems(ralveto.Project project,
            IReadOnlyList<ralveto.Project.Cad> candidateCads, vim.HostApp.Id hostAppId,
            string cadModelName)
        {
            var items = new List<SceneItem>();

            foreach (var candidateCad in candidateCads)
            {
                var canBeSelected = CadSceneCanBeSelectedForMerge(project, hostAppId, cadModelName,
                    candidateCad, out var userHasRightsToMergeCad, out var isSameCadType);

                // Falls back to the model name when the link, its root or its user name is null.
                var name = candidateCad.link?.root?.UserName ?? candidateCad.GetModelName();

                // Missing rights takes precedence over a type mismatch, so an item with both
                // problems shows the rights message; a selectable item shows its model name.
                var sceneTooltip = !userHasRightsToMergeCad
                    ? PellaTia.Resources.Export_NoRightsToMergeCad
                    : !isSameCadType
                        ? PellaTia.Resources.Export_CadTypeIsDifferent
                        : candidateCad.GetModelName();

                var item = new SceneItem
                {
                    Name = name, Tooltip = sceneTooltip, Enabled = canBeSelected,
                    Cad = canBeSelected ? candidateCad : null
                };

                items.Add(item);
            }

            return items;
        }

        private static bool CadSceneCanBeSelectedForMerge(ralveto.Project project,
            vim.HostApp.Id hostAppId, string cadModelName, ralveto.Project.Cad candidateCad,
            out bool userHasRightsToMergeCad, out bool isSameCadType)
        {
            userHasRightsToMergeCad = UserHasRightsToMergeCad(project, candidateCad);
            // Both checks always run so both out values are set for the tooltip, even when the
            // first already fails.
            isSameCadType = candidateCad.IsSameCadType(hostAppId, cadModelName);

            return userHasRightsToMergeCad && isSameCadType;
        }

        private static bool UserHasRightsToMergeCad(ralveto.Project project,
            ralveto.Project.Cad candidateCad)
        {
            // && binds tighter than ||: edit permission alone is enough; otherwise the
            // DownloadUserAssets operation must be enabled and the cad's author email must match
            // the current user.
            return project.IsEnableEdit(candidateCad) 
                || project.IsEnable(vim.Marker.OP.DownloadUserAssets, true)
                    && vim.UserInfo.IsUserEmailSameAsCurrent(candidateCad.author);
        }

        /// <summary>
        /// Cad link will be selected which name is equal to the model name: e.g. ImportPlugin.vim, PushPlugin.vim
        /// </summary>
        private static SceneItem? FindRelevantSceneItem(IReadOnlyList<SceneItem> sceneItems,
            string cadModelName)
        {
            foreach (var item in sceneItems)
            {
                var cad = item.Cad;
                // Ordinal, so case-sensitive; the first match in list order wins and items without
                // a cad are never matched.
                if (cad != null && cadModelName.Equals(cad.GetModelName(), 
                        StringComparison.Ordinal))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Cad link will be selected with the highest import candidate similarity.
        /// </summary>
        private static SceneItem? FindMostRelevantSceneItem(IReadOnlyList<SceneItem> sceneItems,
            string cadModelName)
        {
            SceneItem? target = null;
            // Starting at 0 means items with similarity 0 or less are never chosen, and the strict
            // comparison keeps the earlier item on ties, e.g. similarities 3, 5, 5 select the
            // second item.
            var maxSimilarity = 0;

            foreach (var item in sceneItems)
            {
                var cad = item.Cad;
                if (cad is null) continue;

                var similarity = cad.GetImportCandidateSimilarity(cadModelName);
                if (similarity <= maxSimilarity) continue;

                maxSimilarity = similarity;
                target = item;
            }

            return target;
        }
    }
}
