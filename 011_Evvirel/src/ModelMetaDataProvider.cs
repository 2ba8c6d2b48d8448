/*
 * Decides whether a model's export can be skipped by comparing a hash the hierarchy builder finds
 * for the model file with a hash stored in the previous export's model properties.
 * CanBeSkippedImpl checks the forced-skip flag first, then missing previous data or builder, then
 * children, and compares hashes last.
 */
using vim;
using vimexp;

namespace Evvirel
{
    public sealed class ModelMetaDataProvider : ModelExportCanBeSkippedBase
    {
        [System.Flags]
        public enum ESkipReason
        {
            Undefined = 0,
            ModelFileHasSameModificationDate = 1,
            ParentIsSkipped = 2,
            ModelStateIsUnchanged = 4,
            ModelIsNotSelectedForExport = 8,
        };

        private readonly bool _modelhsChild;
        private readonly string _modelFileName;
        private HierarchyBuilder _hbuilder;
        private readonly bool _forcedScebeSkipp;
        
        #region Public Properties

        /// <summary>
        /// Set only on paths where CanBeSkippedImpl returns true; a later call that returns false
        /// leaves the earlier value.
        /// </summary>
        public ESkipReason SkipReason { get; private set; }

        #endregion 

        #region Constructor

        public ModelMetaDataProvider(HierarchyBuilder hbuilder, string file_name, bool hasChild, bool forcedSceneSkipp)
        {
            _modelhsChild = hasChild;
            _modelFileName = file_name;
            _hbuilder = hbuilder;
            _forcedScebeSkipp = forcedSceneSkipp;
        }

        #endregion

        #region Public Methods

        public override bool CanBeSkippedImpl(ModelPersistentData prevVersionModelPersistentData)
        {
            // Checked before anything else, so a forced skip holds even when there is no previous
            // version.
            if (_forcedScebeSkipp == true)
            {
                SkipReason = ESkipReason.ModelIsNotSelectedForExport;
                return true;
            }

            //we do not have previous version of model - export it
            if (prevVersionModelPersistentData == null || this._hbuilder == null)
            {
                return false;
            }

            // A model with children is exported without any hash comparison.
            if (this._modelhsChild == true) //model has children
            {
                return false;
            }

            var current_model_hash_code = (long)this._hbuilder.FindHashForFile(this._modelFileName);

            //check if we have source model hash attribute in model properties
            var existed_file_hash = prevVersionModelPersistentData.ModelProperties.FindOrDefault(ralveto.db.EntityAttributes.EvvirelSourceModelHash);
            // A missing stored hash attribute means the model is exported.
            if (existed_file_hash != null && current_model_hash_code == existed_file_hash.NumericValue)
            {
                SkipReason = ESkipReason.ModelFileHasSameModificationDate;
                return true;
            }

            return false;
        }

        #endregion

    }
}
