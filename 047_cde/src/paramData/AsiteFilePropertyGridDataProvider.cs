/*
 * Builds property-grid entries for an Asite file model entirely in the constructor: name, creator,
 * last modifier, modified date and size, then sorts them.
 */
using System;
using aux;
using static ralveto.CDE.Asite;
using static amazon.lib.CDE.Asite;

namespace paramData
{
    /** AsiteFileModel data gatherer. */
    public sealed class AsiteFilePropertyGridDataProvider : PropertyGridDataProviderBase
    {
        /// <summary>
        /// The base receives the file's CDE link id, or null when the model, file or id is missing;
        /// a null model leaves the list empty.
        /// </summary>
        public AsiteFilePropertyGridDataProvider(cde.maingallery.AsiteFileModel model) : base(model?.File?.id?.CDELinkId)
        {
            if (model != null)
            {
                paramDatas.Add(new ParamDataName(model.Name));
                
                amazon.lib.CDE.Asite.File asiteFile = model.File;
                if (asiteFile != null)
                {
                    AsiteUser createUser = asiteFile.Author;
                    if (createUser != null)
                    {
                        TryAddUserField(UserText.CreatedBy, createUser.name, 6, createUser.login);
                    }

                    // Without a modifier the creator fills the updated-by entry too, so a file
                    // with only an author shows the same user twice.
                    AsiteUser modifyUser = asiteFile.ModifiedBy;
                    if (modifyUser != null)
                    {
                        TryAddUserField(UserText.UpdatedBy, modifyUser.name, 4, modifyUser.login);
                    }
                    else if (createUser != null) // if no modified it takes last created as updated
                    {
                        TryAddUserField(UserText.UpdatedBy, createUser.name, 4, createUser.login);
                    }

                    TryAddDataField(UserText.Modified, AsiteHelper.TryGetModifiedDate(asiteFile), 2);
                    TryAddSizeField(asiteFile.Length);
                }
                
                // Sorting runs once, after every entry including the name has been added.
                SortParamDatas();
            }
        }
        
        #region Properties overrides
        public override System.Collections.Generic.List<IParamData> GetInstantParamDatas() {return paramDatas;}
        
        /// <summary>
        /// Every entry exists after construction, so nothing is fetched later.
        /// </summary>
        public override bool RequiresExtraDownload { get {return false;} }
        
        /// <summary>
        /// Raised immediately and synchronously, so a caller waiting for this event still gets it.
        /// </summary>
        public override void DownloadExtraParamDatas()
        {
            OnDownloadFinished?.Invoke(this);
        }

        public override event Action<IPropertyGridDataProvider> OnDownloadFinished;
        #endregion
    }
}
