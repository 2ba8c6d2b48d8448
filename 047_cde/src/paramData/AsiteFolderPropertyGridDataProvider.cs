/*
 * Builds property-grid entries for an Asite folder in two phases: the constructor adds only the
 * name and keeps the folder id, and DownloadExtraParamDatas fetches the folder content
 * asynchronously, adds file count and total size, then raises OnDownloadFinished.
 */
using System;
using System.Collections.Generic;
using aux;
using static ralveto.CDE.Asite;
using static amazon.lib.CDE.Asite;

namespace paramData
{
    /** AsiteFolder data gatherer. */
    public sealed class AsiteFolderPropertyGridDataProvider : PropertyGridDataProviderBase
    {
        ralveto.CDE.Asite.Id folderId;

        /// <summary> The folder's name at once; its file count and size come with the download. </summary>
        public AsiteFolderPropertyGridDataProvider(cde.maingallery.AsiteFolderModel model) : base(model?.Folder?.id?.CDELinkId)
        {
            if (model != null)
            {
                paramDatas.Add(new ParamDataName(model.Name));
                folderId = model.Folder?.id;
            }
        }
        
        public override void DownloadExtraParamDatas()
        {
            // Without a folder id nothing is requested and OnDownloadFinished is never raised.
            if (folderId != null)
            {
                RequestFolderContent();
            }
        }

        /// <summary>
        /// async void, so callers cannot await it and learn of completion only through
        /// OnDownloadFinished; the content is the third item of the returned tuple.
        /// </summary>
        private async void RequestFolderContent()
        {
            var info = await cde.util.AsiteFolderLoader.Instance.GetFolderContent(folderId, false);
            AnswerFolderContent folderContent = info.Item3;
            
            // files count 
            int filesCount = folderContent?.Files.Count ?? 0;
            // An empty or missing folder adds no entries but still raises OnDownloadFinished.
            // Example: files of 100 and 250 bytes give count 2 and size 350.
            if (filesCount > 0)
            {
                TryAddStringField(UserText.FilesCount, filesCount.ToString(), 1000, false);
                
                // accumulate length from all files in this folder
                long totalLength = 0;
                for (int i = 0; i != filesCount; ++i)
                {
                    totalLength += folderContent.Files[i].Length;
                }
                TryAddSizeField(totalLength);
                
                SortParamDatas();
            }
            
            OnDownloadFinished?.Invoke(this);
        }
        
        #region Properties overrides
        public override List<IParamData> GetInstantParamDatas() {return paramDatas;}
        
        public override bool RequiresExtraDownload { get {return true;} }
        
        public override event Action<IPropertyGridDataProvider> OnDownloadFinished;
        #endregion
    }
}
