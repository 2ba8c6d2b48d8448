using vim;
using vimexp;
using System;
using ralveto.db;

namespace Evvirel
{
    public sealed class ModelMetaDataProvider : ModelExportCanBeSkippedBase
    {
        private readonly bool _modelhsChild;
        private readonly string _modelFileName;
        private HierarchyBuilder _hbuilder = null;
        private readonly bool _forcedScebeSkipp;

        /// <summary>
        /// Flags, but each skip path below sets a single value and returns at once.
        /// </summary>
        [Flags]
        public enum ESkipReason
        {
            Undefined = 0x0,
            ModelFileHasSameModificationDate = 0x01,
            ParentIsSkipped = 0x02,
            ModelStateIsUnchanged = 0x04,
            ModelIsNotSelectedForExport = 0x08
        }

        public ESkipReason SkipReason { get; private set; }

        public ModelMetaDataProvider(HierarchyBuilder hbuilder, 
            string file_name, bool hasChild, bool forcedSceneSkipp)
        {
            _modelhsChild = hasChild;
            _modelFileName = file_name;
            _hbuilder = hbuilder;
            _forcedScebeSkipp = forcedSceneSkipp;
        }

        public override bool CanBeSkippedImpl(ModelPersistentData prevVersionModelPersistentData)
        {
            // A forced skip wins over all other checks, including when there is no earlier export
            // data.
            if(_forcedScebeSkipp)
            {
                SkipReason = ESkipReason.ModelIsNotSelectedForExport;
                return true;
            }
            if (prevVersionModelPersistentData == null || _hbuilder == null) 
                return false;

            // Models with children are never skipped here, because only this file's own hash is
            // compared.
            if (_modelhsChild)
                return false;

            // The stored hash is numeric, so the file hash is cast to long to compare it with
            // NumericValue.
            long  duwgHash      = (long)_hbuilder.FindHashForFile(_modelFileName);
            ModelProperty mhashp  = prevVersionModelPersistentData.ModelProperties.FindOrDefault(EntityAttributes.EvvirelSourceModelHash);            

            if (mhashp != null && duwgHash == mhashp.NumericValue)
            {
                // Reported as an unchanged modification date, although the test is equality of the
                // stored source hash.
                SkipReason = ESkipReason.ModelFileHasSameModificationDate;
                return true;
            }

            return false;
        }
    }
    public sealed class ModelExportAlwaysSkipped : IModelExportCanBeSkipped
    {
        public bool CanBeSkipped(ModelPersistentData mpd)
        {
            return true;
        }
    }

}
