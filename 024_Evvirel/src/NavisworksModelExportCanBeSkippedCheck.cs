/*
 * Decides whether a Navisworks model's export can be skipped by comparing its current state with
 * the properties stored for its previous version. ModelExportAlwaysSkipped answers yes
 * unconditionally. NwModelExportCanBeSkipped captures the item's state hashes, file date,
 * visibility and root/leaf status at construction, and CanBeSkippedImpl applies them. A root model
 * must have the same file name, file modification ticks and transform hash as before; a non-root
 * model relies on its parent having been skipped. Leaf models must also have the same presence in
 * the project and an equal state, and SkipReason records which rules allowed the skip.
 */
using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using vimexp;
using ralveto.db;
using vim;
using amazon.lib;

namespace Evvirel
{
    public sealed class ModelExportAlwaysSkipped : IModelExportCanBeSkipped
    {
        public bool CanBeSkipped(ModelPersistentData mpd)
        {
            return true;
        }
    }

    public sealed class NwModelExportCanBeSkipped : ModelExportCanBeSkippedBase
    {
        /// <summary>
        /// Flag values let reasons combine; for example, a skipped root leaf model ends with 1 | 4
        /// = 5.
        /// </summary>
        [Flags]
        public enum ESkipReason
        {
            Undefined = 0,
            ModelFileHasSameModificationDate = 1,
            ParentIsSkipped = 2,
            ModelStateIsUnchanged = 4,
        }

        private readonly NavisworksModelState _modelState;
        private readonly DateTime? _modelFileModifDate;
        private readonly bool _parentIsSkipped;
        private readonly bool _modelIsVisible;
        private readonly bool _modelIsRoot;
        private readonly bool _modelIsLeaf;
        private readonly string _modelFileName;

        public ESkipReason SkipReason { get; private set; } = ESkipReason.Undefined;

        public NwModelExportCanBeSkipped(ModelItem modelItem, NavisworksModelState modelState, DateTime? modelFileModifDate, bool parentIsSkipped, bool modelIsHidden)
        {
            _modelState = modelState;
            _modelFileModifDate = modelFileModifDate;
            _parentIsSkipped = parentIsSkipped;
            // Stored inverted because the leaf check compares it against the previous version's
            // ModelPresentInProject.
            _modelIsVisible = !modelIsHidden;
            _modelIsRoot = Utils.IsModelItemARootModel(modelItem);
            _modelIsLeaf = Utils.IsModelItemALeafModel(modelItem);
            _modelFileName = modelItem.Model.FileName;
        }

        public override bool CanBeSkippedImpl(ModelPersistentData prevVersionModelPersistentData)
        {
            // Root models are checked against the previous data first. Missing previous data, a
            // missing timestamp, or a changed file or transform rejects the skip early, leaving
            // SkipReason at its prior value.
            if (_modelIsRoot)
            {
                if (prevVersionModelPersistentData == null)
                    return false;

                if (!_modelFileModifDate.HasValue)
                {
                    Log.Write($"IsModelFileChanged can't find model's timestamp. Model filename: {_modelFileName}");
                    return false;
                }

                if (IsModelFileChanged(_modelFileModifDate.Value, _modelFileName, prevVersionModelPersistentData.ModelProperties))
                    return false;

                if (IsTransformChanged(_modelState, prevVersionModelPersistentData.ModelProperties))
                {
                    return false;
                }
            }

            // A root model that reaches here has passed every file check above; a non-root model
            // records a reason only if its parent was skipped.
            if (_modelIsRoot)
                SkipReason = ESkipReason.ModelFileHasSameModificationDate;
            else if (_parentIsSkipped)
                SkipReason = ESkipReason.ParentIsSkipped;

            // Non-leaf models get no state comparison: they are skippable exactly when they are an
            // unchecked-out root or sit under a skipped parent.
            if (!_modelIsLeaf)
                return _modelIsRoot || _parentIsSkipped;

            if (
                // The model file or its parent is unchanged
                (_modelIsRoot || _parentIsSkipped) &&
                (
                    // Model present in project state
                    prevVersionModelPersistentData != null &&
                    prevVersionModelPersistentData.ModelPresentInProject == _modelIsVisible &&
                    // And its properties are the same
                    !IsModelStateChanged(_modelState, prevVersionModelPersistentData.ModelProperties)
                )
            )
            {
                // Skip
                SkipReason |= ESkipReason.ModelStateIsUnchanged;
                return true;
            }
            else
            {
                // Resets any reason set above, so a rejected leaf reports Undefined rather than
                // the file or parent reason.
                SkipReason = ESkipReason.Undefined;
                return false;
            }
        }

        private static bool IsModelFileChanged(DateTime modelFileModifDate, string modelFilename, IEnumerable<ModelProperty> modelProperties)
        {
            // Any missing property counts as a change, so data lacking these properties never
            // allows a skip.
            var prevVersionModelFilename = modelProperties.FindOrDefault(EntityAttributes.NwFileNameAttrib);
            if (prevVersionModelFilename == null)
                return true;
            if (modelFilename != prevVersionModelFilename.StringValue)
                return true;

            var prevVersionModelFileModifTime = modelProperties.FindOrDefault(EntityAttributes.EvvirelModelModifiedDate);
            if (prevVersionModelFileModifTime == null)
                return true;

            // Compares raw ticks against the stored numeric value, so even a one-tick difference
            // counts as changed.
            return modelFileModifDate.Ticks != prevVersionModelFileModifTime.NumericValue;
        }

        private static bool IsModelStateChanged(NavisworksModelState modelState, IEnumerable<ModelProperty> modelProperties)
        {
            var prevVersionModelState =
                modelProperties.FindOrDefault(EntityAttributes.EvvirelModelState);
            // An absent or empty blob counts as changed, and TryCreate also rejects any blob whose
            // length differs from the struct size.
            if (prevVersionModelState == null || prevVersionModelState.BlobValue.Length == 0)
                return true;

            if (!NavisworksModelState.TryCreate(prevVersionModelState.BlobValue, out var t))
                return true;

            // Uses the struct's value equality, so every hash field and the export options must
            // match.
            return !modelState.Equals(t);
        }

        private static bool IsTransformChanged(NavisworksModelState modelState, IEnumerable<ModelProperty> modelProperties)
        {
            var prevVersionModelState =
                modelProperties.FindOrDefault(EntityAttributes.EvvirelModelState);

            if (prevVersionModelState == null || prevVersionModelState.BlobValue.Length == 0)
                return true;

            if (!NavisworksModelState.TryCreate(prevVersionModelState.BlobValue, out var t))
                return true;

            // Only the transform hash is compared here, so a root model can pass while its other
            // hashes differ; those are compared later for leaf models.
            return modelState.TransformHash != t.TransformHash;
        }
    }

}
