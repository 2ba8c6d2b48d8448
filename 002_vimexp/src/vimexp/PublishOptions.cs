using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using vim;

namespace vimexp {
	/// <summary>
	/// Reads one ExportParams property by reflection. Instances are compared by reference, so only
	/// the static fields of PublishOptions can match in IsPublishOptionAvailable.
	/// </summary>
	public sealed class PublishOption {
		private PropertyInfo Property { get; }
		public string PropertyName => Property.Name;

		public PublishOption(PropertyInfo property) {
			Property = property;
		}

		public object GetPropertyValue(ExportParams exportParams) {
			return Property.GetValue(exportParams);
		}
	}

	public static class PublishOptions {
		public static readonly PublishOption PublishTextures = new PublishOption(typeof(ExportParams).GetProperty(nameof(ExportParams.render_appearance)));
		public static readonly PublishOption SpecifyUnits = new PublishOption(typeof(ExportParams).GetProperty(nameof(ExportParams.units)));
		public static readonly PublishOption PublishPointCloud = new PublishOption(typeof(ExportParams).GetProperty(nameof(ExportParams.point_cloud)));
		public static readonly PublishOption PointCloudQuality = new PublishOption(typeof(ExportParams).GetProperty(nameof(ExportParams.pointCloudDistance)));
		public static readonly PublishOption PublishLines = new PublishOption(typeof(ExportParams).GetProperty(nameof(ExportParams.lines)));
		public static readonly PublishOption LinesExportMode = new PublishOption(typeof(ExportParams).GetProperty(nameof(ExportParams.LinesExportMode)));
		/// <summary>
		/// Despite its name, this reads exportFlags.
		/// </summary>
		public static readonly PublishOption TexturesQuality = new PublishOption(typeof(ExportParams).GetProperty(nameof(ExportParams.exportFlags)));

		private static IReadOnlyList<PublishOption> ImportIfcPublishOptions { get; } = new[] { PublishLines, LinesExportMode, PublishPointCloud, PointCloudQuality };
		private static IReadOnlyList<PublishOption> ImportFbxPublishOptions { get; } = new[] { TexturesQuality, PublishTextures };
		private static IReadOnlyList<PublishOption> ImportObjPublishOptions { get; } = new[] { SpecifyUnits, PublishTextures };
		private static IReadOnlyList<PublishOption> ImportRvmPublishOptions { get; } = new[] { PublishLines, LinesExportMode };
		private static IReadOnlyList<PublishOption> Import12dPublishOptions { get; } = new[] { PublishLines, LinesExportMode };
		private static IReadOnlyList<PublishOption> ImportGltfPublishOptions { get; } = new[] { PublishTextures };
		private static IReadOnlyList<PublishOption> ImportFaroLasPublishOptions { get; } = new[] { SpecifyUnits, PointCloudQuality };
		private static IReadOnlyList<PublishOption> ImportReCapPublishOptions { get; } = new[] { PointCloudQuality };

		public static readonly IReadOnlyDictionary<ImportTypes, IReadOnlyList<PublishOption>> PublishOptionsByImportType = new Dictionary<ImportTypes, IReadOnlyList<PublishOption>> {
			{ ImportTypes.ImportIFC, ImportIfcPublishOptions },
			{ ImportTypes.ImportFBX, ImportFbxPublishOptions },
			{ ImportTypes.ImportOBJ, ImportObjPublishOptions },
			{ ImportTypes.ImportRVM, ImportRvmPublishOptions },
			{ ImportTypes.ImportGLTF, ImportGltfPublishOptions },
			{ ImportTypes.Import12DXML, Import12dPublishOptions },
			{ ImportTypes.ImportReCap, ImportReCapPublishOptions },
			{ ImportTypes.ImportFaroLas, ImportFaroLasPublishOptions },
		};

		/// <summary>
		/// Returns false for import types missing from the map, such as None.
		/// </summary>
		public static bool IsPublishOptionAvailable(ImportTypes importType, PublishOption publishOption)
		{
			return PublishOptionsByImportType.ContainsKey(importType) && PublishOptionsByImportType[importType].Contains(publishOption);
		}
	}
}
