/*
 * Presents one project as a grid tile. It extends the base presenter's extra-data loading with a
 * preview image request and hands the view a RefreshData snapshot. The preview's cancellation
 * source is created in InitializeExtraDataRequests from the shared extra-data token.
 * RequestPreviewAsync consumes it, and either that method or ReleaseExtraDataRequests disposes it.
 * The Preview setter releases each replaced texture back to the texture cache.
 */
using amazon.lib;
using aux;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using static amazon.lib.RevisionControl;
using Evvirel;

namespace CyteMex
{
    public sealed class ProjectGalleryGridItemPresenter : ProjectGalleryItemBase<ProjectGalleryGridItemView>
    {
        public ProjectGalleryGridItemPresenter(ProjectItem data, ProjectGalleryGridItemView prefab) : base(data, prefab)
        {
        }

        protected override bool IsExtraDataActualized
        {
            // Extra data counts as complete only if the base data is complete and either a preview
            // is held or none is expected. For example, with an empty SmallPreviewLink the preview
            // is ignored. With a link set but Preview still null, the result is false.
            get { return base.IsExtraDataActualized && (Preview != null || string.IsNullOrEmpty(Data.SmallPreviewLink)); }
        }

        protected override IList<Task> GetExtraDataRequests()
        {
            // The base list is extended in place, so the base requests and the preview request all
            // run as one set.
            IList<Task> tasks = base.GetExtraDataRequests();
            tasks.Add(RequestPreviewAsync());
            return tasks;
        }

        protected override void InitializeExtraDataRequests()
        {
            base.InitializeExtraDataRequests();
            // Must run before GetExtraDataRequests, because RequestPreviewAsync reads
            // previewCancelationSource.Token without a null check.
            previewCancelationSource = InitializeExtraDataRequest(extraDataCancelationSource.Token);
        }

        protected override void ReleaseExtraDataRequests()
        {
            base.ReleaseExtraDataRequests();
            previewCancelationSource?.Dispose();
            previewCancelationSource = null;
        }

        private UnityEngine.Texture _preview;

        private UnityEngine.Texture Preview
        {
            get
            {
                return _preview;
            }
            set
            {
                // Any previously held texture is released from the texture cache before
                // replacement, so assigning null in ResetExtraData frees the current preview.
                if (_preview != null)
                {
                    aux.TextureCacheExtension.UnUse(_preview);
                }
                _preview = value;
            }
        }

        private CancellationTokenSource previewCancelationSource;

        private async Task RequestPreviewAsync()
        {
            Preview = await Data.RequestPreviewAsync(previewCancelationSource.Token);
            // After the await, the source may already have been nulled by
            // ReleaseExtraDataRequests, hence the null-conditional dispose.
            previewCancelationSource?.Dispose();
            previewCancelationSource = null;

            RefreshView();
        }

        protected override void ResetExtraData()
        {
            base.ResetExtraData();
            Preview = null;
        }

        private string FindOutProjectItemTooltip()
        {
            // The tooltip uses the path variant only when a cloud cache path exists. A missing
            // date is formatted as DateTime.MinValue.
            string projectCachePath = Data.GetCloudProjectCachePath();
            if (!String.IsNullOrEmpty(projectCachePath))
            {
                return String.Format(
                    StringExtensions.LocalizeString("Full.ProjectGallery.Item.Tooltip.IdPathDate"),
                    Data.Id, projectCachePath, LastSyncedOrUpdatedDate.GetValueOrDefault(DateTime.MinValue).FormatDate());
            }
            else
            {
                return String.Format(
                    StringExtensions.LocalizeString("Full.ProjectGallery.Item.Tooltip.IdDate"),
                    Data.Id, LastSyncedOrUpdatedDate.GetValueOrDefault(DateTime.MinValue).FormatDate());
            }
        }

        public override void RefreshView()
        {
            if (!IsViewExist)
            {
                return;
            }

            // The preview counts as loaded once extraDataCancelationSource is null, meaning that
            // source is no longer held for an outstanding extra-data request.
            var refreshData = new ProjectGalleryGridItemView.RefreshData
            {
                Name = Caption,
                Description = DetailedInformation,
                ItemTooltip = FindOutProjectItemTooltip(),
                IsProjectLoaded = Data.IsProjectLoaded(),
                IsPreviewLoaded = extraDataCancelationSource == null,
                Preview = Preview,
                StorageType = Data.GetStorageTypeForProject(),
                CloudStatus = Data.GetCloudStatusForProject()
            };

            view.Refresh(refreshData);
        }
    }
}
