/*
 * Builds the name, creation date and creator rows for a Forge folder from the model at
 * construction. There is nothing further to download.
 */
using System;
using System.Collections.Generic;

#nullable enable

namespace paramData
{
    public sealed class ForgeFolderPropertyGridDataProvider : PropertyGridDataProviderBase
    {
        /// <summary>
        /// Null model or folder gives a null source ID.
        /// </summary>
        public ForgeFolderPropertyGridDataProvider(cde.maingallery.ForgeFolderModel model) : base(model?.Folder?.id)
        {
            if (model != null)
            {
                paramDatas.Add(new ParamDataName(model.Name));
                var folder = model.Folder;
                if (folder != null)
                {
                    // The creator name is also passed in the email slot.
                    TryAddDataField(aux.UserText.Created, folder.createTime, 5);
                    TryAddUserField(aux.UserText.CreatedBy, folder.createUserName, 6, folder.createUserName);
                }
                
                SortParamDatas();
            }
        }

        /// <summary>
        /// Completes at once, since all rows were added in the constructor.
        /// </summary>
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
