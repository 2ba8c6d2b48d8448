/*
 * Builds Sharepoint file rows synchronously from the model: name, dates, size and author and
 * modifier. The download step only signals completion.
 */
using System;
using System.Collections.Generic;

#nullable enable

namespace paramData
{
    public class SharepointFilePropertyGridDataProvider : PropertyGridDataProviderBase
    {
        /// <summary>
        /// Null model or file gives a null source ID.
        /// </summary>
        public SharepointFilePropertyGridDataProvider(cde.maingallery.SharepointFileModel model) : base(model?.File?.id)
        {
            if (model != null)
            {
                paramDatas.Add(new ParamDataName(model.Name));
                var file = model.File;
                if (file != null)
                {
                    TryAddDataField(aux.UserText.Created, file.TimeCreated, 5);
                    TryAddDataField(aux.UserText.Updated, file.TimeLastModified, 3);
                    TryAddSizeField(file.Length);
                    // The user's Title is the shown name and Email goes in the email slot; an
                    // empty title skips the row.
                    TryAddUserField(aux.UserText.CreatedBy, file.Author.Title, 6, file.Author.Email);
                    TryAddUserField(aux.UserText.UpdatedBy, file.ModifiedBy.Title, 4, file.ModifiedBy.Email);
                }

                // Sorting puts Updated (3), UpdatedBy (4), Created (5) and CreatedBy (6) in order.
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
