/*
 * Opens project-level dialogs and popups and applies what the user picks: save-as under a
 * copy-suffixed name, level and grid tagging, the zone search set, and opening a project item. The
 * popups start from the current VisualTabModelImpl settings. Their callbacks build a new level,
 * grid or zone model, assign it back, and then call ApplyChanges.
 */
using System;
using System.Collections.Generic;
using static amazon.lib.RevisionControl;
using clashes;
using ClashDetection;
using project.settings;
using services;
using ui6.windows;
using UnityEngine;
using ralveto;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using vim;
using static vim.Marker;

namespace aux
{
    public static class ProjectHelper
    {
        /// <summary>
        /// Does nothing when no project is loaded. The proposed name is the title plus a copy
        /// suffix; confirming records a statistic and calls Dublicate with the chosen name.
        /// </summary>
        public static void ShowSaveAsDialog()
        {
            var project = LoadedProject.Instance;
            if (project == null)
                return;

            Action<string> callback = name =>
            {
                Statistics.AddStat(StatActionType.SaveProjectAs);

                ProjectOpener.Instance.Dublicate(name, null);
            };

            var footer = " - " + UserText.copySuffix;
            Singleton<ProjectSaveAsMessage>.Instance.Show(project.Title + footer, callback, null);
        }

        public static void ShowProjectLevelsCustomizationPopup()
        {
            // The preselected tagging mode comes from the stored IsUseLevelAbovePoint flag and
            // maps back to that flag when the popup finishes.
            var selectedTaggingWay = VisualTabModelImpl.Instance.Level.IsUseLevelAbovePoint
                ? WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact
                : WayOfLevelTaggingEnum.UseTheLevelOfTheArtifact;
            var levels = ProjectManager.Instance.OrderedLinkedModels;
            var selectedLevel = project.settings.VisualTabModelImpl.Instance.Level.LinkIdNamed;
            Action<EntityIdNamed, WayOfLevelTaggingEnum> onFinishSelect = (descriptor, tagging) =>
            {
                LevelModel level = new LevelModel
                {
                    LinkIdNamed = descriptor,
                    IsUseLevelAbovePoint = tagging == WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact
                };

                // The new level model is assigned through SilentLevel and takes effect only once
                // ApplyChanges is called.
                VisualTabModelImpl.Instance.SilentLevel = level;
                VisualTabModelImpl.Instance.ApplyChanges();
            };

            LevelsCustomizationPopup.Instance.Show(selectedTaggingWay, levels, selectedLevel, onFinishSelect);
        }

        public static void ShowProjectGridsCustomizationPopup()
        {
            var levels = ProjectManager.Instance.OrderedLinkedModels;

            // With no linked models, closest-intersection mode is preselected whatever the stored
            // setting is; otherwise the stored proximity flag decides.
            var selectedTaggingWay = levels == null
                ? WayOfGridTaggingEnum.StoreTheClosestGridIntersection
                : VisualTabModelImpl.Instance.Grids.IsStoreGridIntersectionsInProximity
                    ? WayOfGridTaggingEnum.StoreGridIntersectionsInProximity
                    : WayOfGridTaggingEnum.StoreTheClosestGridIntersection;
            var within = VisualTabModelImpl.Instance.Grids.ProximityOfGridIntersections;
            var selectedGrids = VisualTabModelImpl.Instance.Grids.LinkIdNameds;

            // The within received here is the distance chosen in the popup, which replaces the
            // stored proximity read above.
            Action<List<EntityIdNamed>, WayOfGridTaggingEnum, float> onFinishSelect = (descriptors, tagging, within) =>
            {
                GridModels grids = new GridModels
                {
                    LinkIdNameds = descriptors,
                    IsStoreGridIntersectionsInProximity = tagging == WayOfGridTaggingEnum.StoreGridIntersectionsInProximity,
                    ProximityOfGridIntersections = within
                };

                VisualTabModelImpl.Instance.SilentGrids = grids;
                VisualTabModelImpl.Instance.ApplyChanges();
            };

            GridsCustomizationPopup.Instance.Show(selectedTaggingWay, within, levels, selectedGrids, onFinishSelect);
        }

        public static void ShowProjectEvvirelZonePopup(Action<EvvirelZonePickerPopup.Result> callback)
        {
            // Returns without opening the picker when the no-plus warning was shown.
            if (HelperV5.TryShowNoEvvirelPlusWarning(UserText.IssueLocationTagging_NoEvvirelPlusCaption))
                return;

            SetRef setRef = VisualTabModelImpl.Instance.Zones.SearchSetRef;
            EvvirelZonePickerPopup.Instance.Open(setRef, result =>
            {
                // A cancelled pick leaves the zone settings unchanged, but the caller's callback
                // is still invoked with the result.
                if (!result.IsCanceled)
                {
                    ZonesModel zoneModel = new ZonesModel
                    {
                        SearchSetRef = result.SetRef
                    };
                    VisualTabModelImpl.Instance.Zones = zoneModel;
                    VisualTabModelImpl.Instance.ApplyChanges();
                    // Visual operations are reapplied without being awaited, so the callback below
                    // may run before reapplication finishes.
                    HelperV5.ReapplyCurrentVisualOperationsAsync_WithBlockerUI(false, true).HandleExceptions();
                }
                
                callback?.Invoke(result);
            });
        }

        public static void TryToOpenProjectItem(ProjectItem item)
        {
            // Choosing the project that is already loaded does not reload it: feature state is
            // reverted, and if RevertState returns false the default post-load screen is shown
            // instead.
            if (LoadedProject.Instance?.GetProjectReference()?.Equals(item?.Reference) == true)
            {
                if (!application.logic.FeaturesController.Instance.RevertState())
                {
                    SingletonShared<IPlatformSpecific>.Instance.ShowDefaultScreenAfterProjectLoadAsync(ProjectHelperShared.ProjectOrAppCancellationToken, null).HandleExceptions();
                }
                return;
            }
            
            // A null item, or one whose revision cannot be obtained, shows an error instead of
            // attempting to open it.
            if (item == null || !ProjectHelperShared.CanGetProjectRevision(item))
            {
                MessageBoxPopup.Instance.ShowError(UserText.ProjectGallery_CantGetProjectData);
                return;
            }
            
            // A failed open is only logged; the user sees no message from this method.
            if (!ProjectOpener.Instance.Open(item))
                Debug.Log($"Project {item.Title} ({item.Id}) cannot be opened.");
        }
    }
}
