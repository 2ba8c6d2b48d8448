/*
 * Drives one video-track cell of a gallery grid. It gathers the caption, whether the track is
 * open, the selection state and a preview texture into a RefreshData and pushes that to its
 * VideoItemGridView. A three-state IsSelected controls selection mode: null means off, and true or
 * false is the checkbox state. While the mode is on, clicks toggle the checkbox, and otherwise
 * they fall through to the base click handling. The preview is loaded as extra data through the
 * base class request hooks, and a replaced texture is released with UnUse.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using Evvirel;
using ui;
using ui.screens.gallery.mvc;
using ui6;
using ui7;
using UnityEngine;
using ralveto;
using EventSystems = UnityEngine.EventSystems;
using Object = UnityEngine.Object;
using UnityEngine.UI;
using TextureCacheExtension = aux.TextureCacheExtension;

namespace CyteMex
{
    public sealed class VideoGridItemPresenter : GalleryItemPresenterBase<Project.Track, VideoItemGridView>
    {
        /// <summary>
        /// IsSelected represents 2 states: null if the select mode is disabled, true/false otherwise
        /// </summary>
        public readonly EventedProperty<bool?> IsSelected = new EventedProperty<bool?>(default(bool?));
        
        /// <summary>
        /// Null when there is no track data.
        /// </summary>
        public override string Caption => Data is null ? null : TypeHelperShared.Title(Data);

        private Texture _preview;
        /// <summary>
        /// The setter calls UnUse on the previous texture before storing the new one, so assigning
        /// null in ResetExtraData releases the current preview.
        /// </summary>
        private Texture Preview
        {
            get => _preview;
            set
            {
                if (_preview != null)
                {
                    _preview.UnUse();
                }
                _preview = value;
            }
        }
        
        private CancellationTokenSource previewCancelationSource;
        
        public VideoGridItemPresenter(Project.Track data, VideoItemGridView prefab) : base(data, prefab)
        {
            // Every change of IsSelected re-renders the cell, with select mode on exactly when the
            // new value is non-null.
            IsSelected.OnChanged += value => RefreshView(value != null);
        }
        
        protected override void SubscribeToView(VideoItemGridView view)
        {
            base.SubscribeToView(view);
            view.OnSelected += OnSelectedHandler;
        }
        
        public void RefreshView(bool isSelectModeActive)
        {
            // Worked cases: select mode on with a null value becomes false, on with true stays
            // true, and off always becomes null. The result is stored through SetValueSilent.
            bool? value = isSelectModeActive
                ? IsSelected.Value ?? false
                : null;
            
            IsSelected.SetValueSilent(value);
            RefreshView();
        }

        public override void RefreshView()
        {
            if (!IsViewExist)
                return;
            
            var viewData = new VideoItemGridView.RefreshData
            {
                Title = Caption,
                IsLoaded = IsVideoOpened(Data),
                IsSelected = IsSelected.Value,
                IsPreviewLoaded = extraDataCancelationSource is null,
                Preview = Preview
            };
                
            view.Refresh(viewData);
        }

        protected override bool IsExtraDataActualized => Preview is not null;

        protected override void ResetExtraData()
        {
            Preview = null;
        }

        protected override IList<Task> GetExtraDataRequests()
        {
            return new List<Task> { RequestPreviewAsync() };
        }
        
        protected override void InitializeExtraDataRequests()
        {
            base.InitializeExtraDataRequests();
            // The preview's cancellation source is built from the token of the base
            // extraDataCancelationSource.
            previewCancelationSource = InitializeExtraDataRequest(extraDataCancelationSource.Token);
        }

        protected override void ReleaseExtraDataRequests()
        {
            base.ReleaseExtraDataRequests();
            previewCancelationSource?.Dispose();
            previewCancelationSource = null;
        }
        
        private async Task RequestPreviewAsync()
        {
            // Loads an image from the track's Body, then drops the preview's cancellation source
            // and re-renders with the new texture.
            Preview = await ProjectHelperShared.CreateImage(Data.Body, true);
        
            previewCancelationSource?.Dispose();
            previewCancelationSource = null;
            RefreshView();
        }
        
        private static bool IsVideoOpened(Project.Track data)
        {
            // The track counts as open when the full-view screen is showing a model whose id
            // equals this track's UUID.
            return Singleton<VideoTrackFullViewScreen>.Instance.VisualizedModelId == data.UUID;
        }

        protected override void OnClickedHandler()
        {
            // Click on item sets checkbox checked/unchecked
            if (IsSelected.Value is not null)
            {
                // In select mode a click flips the checkbox instead of running the base click
                // handling.
                OnSelectedHandler(!IsSelected.Value.Value);
                return;
            }
            
            base.OnClickedHandler();
        }
        
        private void OnSelectedHandler(bool selected)
        {
            // Checkbox changes are ignored while select mode is off (value null).
            if (IsSelected.Value is not null)
            {
                IsSelected.Value = selected;
            }
        }
    }
}
