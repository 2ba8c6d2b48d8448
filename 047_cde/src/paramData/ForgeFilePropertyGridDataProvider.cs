/*
 * Builds every property row for a Forge file synchronously from the model. The download step only
 * raises OnDownloadFinished right away.
 */
using System;
using System.Collections.Generic;

#nullable enable

namespace paramData
{
    public sealed class ForgeFilePropertyGridDataProvider : PropertyGridDataProviderBase
    {
        /// <summary>
        /// The source ID is the file ID, or null when the model or file is missing.
        /// </summary>
        public ForgeFilePropertyGridDataProvider(cde.maingallery.ForgeFileModel model) : base(model?.File?.id)
        {
            if (model != null)
            {
                paramDatas.Add(new ParamDataName(model.Name));
                var file = model.File;
                if (file != null)
                {
                    TryAddDataField(aux.UserText.Modified, file.lastModifiedTime, 2);
                    // The user name is passed as both the display name and the email value.
                    TryAddUserField(aux.UserText.UpdatedBy, file.lastModifiedUserName, 4, file.lastModifiedUserName);
                    TryAddDataField(aux.UserText.Created, file.createTime, 5);
                    TryAddUserField(aux.UserText.CreatedBy, file.createUserName, 6, file.createUserName);
                    // Skipped when the version is missing or its size is zero.
                    TryAddSizeField(file.version?.storageSize);
                }
                // Sorts by order number, so Modified (2) comes before UpdatedBy (4), Created (5)
                // and CreatedBy (6).
                SortParamDatas();
            }
        }

        public override void DownloadExtraParamDatas()
        {
            OnDownloadFinished?.Invoke(this);
        }
        
        public override bool RequiresExtraDownload => false;
        
        public override List<IParamData> GetInstantParamDatas()
        {
            return paramDatas;
        }

        public override event Action<IPropertyGridDataProvider>? OnDownloadFinished;
    }
}
