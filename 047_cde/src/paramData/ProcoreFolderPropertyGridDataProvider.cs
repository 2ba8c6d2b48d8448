/*
 * Supplies only a source ID for a Procore folder; no rows are added, so the list stays empty.
 */
using System;
using System.Collections.Generic;

#nullable enable

namespace paramData
{
    public sealed class ProcoreFolderPropertyGridDataProvider : PropertyGridDataProviderBase
    {
        /// <summary>
        /// A numeric id is turned into a string; any null along the path gives null.
        /// </summary>
        public ProcoreFolderPropertyGridDataProvider(cde.maingallery.ProcoreFolderModel model) : base(model?.Folder?.id?.ToString())
        {
        }

        /// <summary>
        /// Finishes at once with an empty row list.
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
