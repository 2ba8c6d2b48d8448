/*
 * Supplies only a source ID for a Procore file; no rows are added, so the list stays empty.
 */
using System;
using System.Collections.Generic;

#nullable enable

namespace paramData
{
    public sealed class ProcoreFilePropertyGridDataProvider : PropertyGridDataProviderBase
    {
        /// <summary>
        /// Null model, file or id gives a null source ID.
        /// </summary>
        public ProcoreFilePropertyGridDataProvider(cde.maingallery.ProcoreFileModel model) : base(model?.File?.id?.ToString())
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
