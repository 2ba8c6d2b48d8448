/*
 * Gives property-grid rows for a Box file. The name is available at once, and the other fields are
 * fetched on demand with RequestFileInfo. Fetched fields are added with fixed order numbers and
 * then sorted. OnDownloadFinished fires after the callback whether or not file info came back.
 */
using System;
using System.Collections.Generic;

#nullable enable

namespace paramData
{
    public sealed class BoxFilePropertyGridDataProvider : PropertyGridDataProviderBase
    {
        /// <summary>
        /// Null when the model or its item is null, which disables the download.
        /// </summary>
        private string fileId;

        /// <summary>
        /// The source ID gets a "box" prefix, so a null model gives just "box".
        /// </summary>
        public BoxFilePropertyGridDataProvider(cde.maingallery.BoxItemModel model) : base($"box{model?.Item?.id}")
        {
            if (model != null)
            {
                var modelName = model.Name;
                paramDatas.Add(new ParamDataName(modelName));
                fileId = model.Item?.id;
            }
        }

        /// <summary>
        /// With no file ID, no request is made and OnDownloadFinished never fires. The order
        /// numbers place Modified (2), Updated (3), UpdatedBy (4), Created (5), CreatedBy (6) and
        /// Description (9) after sorting. Description is added even when it is empty.
        /// </summary>
        public override void DownloadExtraParamDatas()
        {
            if (!String.IsNullOrEmpty(fileId))
            {
                amazon.lib.Box.RequestFileInfo(LoadedProject.Instance, fileId!,
                    (p, r, bf) =>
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
        /// Callers must call DownloadExtraParamDatas to get anything beyond the name.
        /// </summary>
        public override bool RequiresExtraDownload => true;
        
        /// <summary>
        /// Returns the live list, which grows when the download completes.
        /// </summary>
        public override List<IParamData> GetInstantParamDatas()
        {
            return paramDatas;
        }

        public override event Action<IPropertyGridDataProvider>? OnDownloadFinished;
    }
}
