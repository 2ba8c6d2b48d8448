/*
 * Gives property-grid rows for a Box folder. The name is available at once, and further fields
 * come from RequestFolderInfo. Results are sorted by order number, and OnDownloadFinished fires
 * after the callback even when no info is returned.
 */
using System;
using System.Collections.Generic;

#nullable enable

namespace paramData
{
    public sealed class BoxFolderPropertyGridDataProvider : PropertyGridDataProviderBase
    {
        /// <summary>
        /// Null when the model or its item is null; the request is then skipped.
        /// </summary>
        private readonly string? fileId;

        /// <summary>
        /// Uses the same "box"-prefixed ID as files, so a file and a folder with the same Box ID
        /// count as the same source.
        /// </summary>
        public BoxFolderPropertyGridDataProvider(cde.maingallery.BoxItemModel model) : base($"box{model?.Item?.id}")
        {
            if (model != null)
            {
                fileId = model.Item?.id;
                paramDatas.Add(new ParamDataName(model.Name));
            }
        }

        /// <summary>
        /// Without an ID neither the request nor the finish event happens. The description row is
        /// forced even when it is empty.
        /// </summary>
        public override void DownloadExtraParamDatas()
        {
            if (!String.IsNullOrEmpty(fileId))
            {
                amazon.lib.Box.RequestFolderInfo(LoadedProject.Instance, fileId!, (p, r, bf) =>
                {
                    if (bf != null)
                    {
                        TryAddUserField(aux.UserText.UpdatedBy, bf.modified_by.name, 4, bf.modified_by.login);
                        TryAddDataField(aux.UserText.Modified, bf.ContentModifiedAt, 2);
                        TryAddDataField(aux.UserText.Created, bf.ContentCreatedAt, 5);
                        TryAddUserField(aux.UserText.CreatedBy, bf.created_by.name, 6, bf.created_by.login);
                        TryAddDataField(aux.UserText.Updated, bf.ModifiedAt, 3);
                        TryAddSizeField(bf.size);
                        TryAddStringField(aux.UserText.Description, bf.description, 9, true);
                        SortParamDatas();
                    }
                    
                    OnDownloadFinished?.Invoke(this);
                }, true);
            }
        }

        /// <summary>
        /// The instant list holds only the name until the folder info arrives.
        /// </summary>
        public override bool RequiresExtraDownload => true;
        
        public override List<IParamData> GetInstantParamDatas()
        {
            return paramDatas;
        }

        public override event Action<IPropertyGridDataProvider>? OnDownloadFinished;
    }
}
