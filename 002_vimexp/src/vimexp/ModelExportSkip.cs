using amazon.lib;
using ralveto.db;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using vim;

namespace vimexp {
	public abstract class ModelExportCanBeSkippedBase : IModelExportCanBeSkipped {
		public bool CanBeSkipped(ModelPersistentData modelPersistentData)
			=> ModelExportSkip.IsSameExportLogicVersion(modelPersistentData.ModelProperties) &&
			CanBeSkippedImpl(modelPersistentData);

		public abstract bool CanBeSkippedImpl(ModelPersistentData modelPersistentData);
	}

	/// <summary>
	/// An import can be skipped only if the stored model passes all the checks below. Any missing
	/// attribute counts as a change.
	/// </summary>
	public static class ModelExportSkip {
		/// <summary>
		/// Raise this whenever exported data changes meaning. Models exported under an older value
		/// then stop matching and are imported again.
		/// </summary>
		internal const long ExportLogicVersion = 2;

		public static bool CanSkipModelImport(string modelFilePath, ModelPersistentData modelPersistentData, ExportParams exportParams) {
			var modelProperties = modelPersistentData.ModelProperties;

			if (!modelPersistentData.ModelPresentInProject)
				return false;

			if (!IsSameExportLogicVersion(modelProperties))
				return false;

			if (!IsSameFilePath(modelProperties, modelFilePath))
				return false;

			if (!IsSameExportOptions(modelProperties, modelFilePath, exportParams))
				return false;

			if (!IsSameFileLastModifiedDate(modelProperties, modelFilePath))
				return false;

			return true;
		}

		internal static bool IsSameExportLogicVersion(IEnumerable<ModelProperty> modelProperties) {
			var exportLogicVersion = modelProperties.FindOrDefault(EntityAttributes.EvvirelExportLogicVersionAttrib);
			return exportLogicVersion != null && exportLogicVersion.NumericValue == ExportLogicVersion;
		}

		private static bool IsSameFilePath(IEnumerable<ModelProperty> modelProperties, string modelFilePath) {
			// An exact, case-sensitive comparison of the stored full path with the new one.
			return modelProperties.FindOrDefault(EntityAttributes.NwSourceFileNameAttrib)?.StringValue == modelFilePath;
		}

		private static bool IsSameExportOptions(IEnumerable<ModelProperty> modelProperties, string modelFilePath, ExportParams exportParams) {
			var exportOptions = modelProperties.FindOrDefault(EntityAttributes.EvvirelModelState);
			if (exportOptions == null)
				return false;

			string extension = null;
			try {
				extension = Path.GetExtension(modelFilePath);
			} catch (Exception e) {
				Log.Write(e.ToString());
			}

			if (extension == null)
				return false;

			return Model.PublishOptionsSerializer
				.Serialize(ImportTypesConverter.GetImportType(extension), exportParams)
				.SequenceEqual(exportOptions.BlobValue);
		}

		/// <summary>
		/// Both sides are UTC ticks, so the file must have exactly the same last-write time down to
		/// the tick.
		/// </summary>
		private static bool IsSameFileLastModifiedDate(IEnumerable<ModelProperty> modelProperties, string modelFilePath) {
			var fileLastDate = modelProperties.FindOrDefault(EntityAttributes.EvvirelModelModifiedDate);
			if (fileLastDate == null)
				return false;

			try {
				var date = File.GetLastWriteTimeUtc(modelFilePath);
				return fileLastDate.NumericValue == date.Ticks;
			} catch (Exception e) {
				Log.Write(e.ToString());
				return false;
			}
		}
	}
}
