/*
 * Builds Sharepoint library rows from the model: the name, the root folder's creation date and the
 * last user modification date. Completion is signalled at once.
 */
using System;
using System.Collections.Generic;

#nullable enable

namespace paramData
{
    public class SharepointLibraryPropertyGridDataProvider : PropertyGridDataProviderBase
    {
        /// <summary>
        /// The library is identified by its root folder's ID.
        /// </summary>
        public SharepointLibraryPropertyGridDataProvider(cde.maingallery.SharepointLibraryModel model) : base(model?.Library?.RootFolder?.id)
        {
            if (model != null)
            {
                paramDatas.Add(new ParamDataName(model.Name));
                var library = model.Library;
                if (library != null)
                {
                    // Created uses order 5 and the last user change uses order 2, so Modified is
                    // listed first after sorting.
                    TryAddDataField(aux.UserText.Created, library.RootFolder.TimeCreated, 5);
                    TryAddDataField(aux.UserText.Modified, library.LastItemUserModifiedDate, 2);
                }
                // Runs even when the library is null, sorting just the name row.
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
