/*
 * Builds Sharepoint folder rows from the model at construction: name, created and modified dates,
 * and total size when storage metrics exist. No download follows.
 */
using System;
using System.Collections.Generic;

#nullable enable

namespace paramData
{
    public class SharepointFolderPropertyGridDataProvider : PropertyGridDataProviderBase
    {
        /// <summary>
        /// Null model or folder gives a null source ID.
        /// </summary>
        public SharepointFolderPropertyGridDataProvider(cde.maingallery.SharepointFolderModel model) : base(model?.Folder?.id)
        {
            if (model != null)
            {
                paramDatas.Add(new ParamDataName(model.Name));
                var folder = model.Folder;
                if (folder != null)
                {
                    TryAddDataField(aux.UserText.Created, folder.TimeCreated, 5);
                    TryAddDataField(aux.UserText.Modified, folder.TimeLastModified, 2);

                    // Without storage metrics the size row is left out.
                    if (folder.StorageMetrics != null)
                    {
                        TryAddSizeField(folder.StorageMetrics.TotalSize);
                    }
                }

                // Modified (2) sorts before Created (5).
                SortParamDatas();
            }
        }
        
        public override bool RequiresExtraDownload => false;

        public override event Action<IPropertyGridDataProvider>? OnDownloadFinished;
        
        public override List<IParamData> GetInstantParamDatas()
        {
            return paramDatas;
        }

        public override void DownloadExtraParamDatas()
        {
            OnDownloadFinished?.Invoke(this);
        }
    }
}
