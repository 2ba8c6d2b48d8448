/*
 * Supplies property grid entries, some at once and, when RequiresExtraDownload is true, more
 * through DownloadExtraParamDatas and OnDownloadFinished, which passes a provider.
 */
using System;
using System.Collections.Generic;

namespace paramData
{
    public interface IPropertyGridDataProvider
    {
        List<IParamData> GetInstantParamDatas();
        bool             RequiresExtraDownload { get; }
        void             DownloadExtraParamDatas();
        event Action<IPropertyGridDataProvider> OnDownloadFinished;
        bool SourceObjectEquals(PropertyGridDataProviderBase other);
    }
}
