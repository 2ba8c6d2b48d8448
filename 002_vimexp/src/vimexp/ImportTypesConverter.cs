using PellaTia;
using System.Collections.Generic;
using vim;

namespace vimexp {
	/// <summary>
	/// Maps import types to display names and file filters, and maps extensions back to types. The
	/// extension map is built from FilesFilters, so a new format added there is found by
	/// GetImportType automatically.
	/// </summary>
	public static class ImportTypesConverter {
		private static readonly char[] FileFilterSplitChars = new char[] { ';' };
		private static readonly char[] FileFilterTrimChars = new char[] { ' ', '*' };

		static ImportTypesConverter() {
			ImportTypeNamesWithExtensions = new Dictionary<ImportTypes, string>() {
				{ ImportTypes.ImportIFC, Resources.ImportType_FileFormat_IFC },
				{ ImportTypes.ImportFBX, Resources.ImportType_FileFormat_FBX },
				{ ImportTypes.ImportOBJ, Resources.ImportType_FileFormat_OBJ },
				{ ImportTypes.ImportRVM, Resources.ImportType_FileFormat_RVM },
				{ ImportTypes.ImportGLTF, Resources.ImportType_FileFormat_GLTF },
				{ ImportTypes.Import12DXML, Resources.ImportType_FileFormat_12D },
				{ ImportTypes.ImportReCap, string.Format(Resources.ImportType_FileFormat_PointCloudForOneType, Resources.ImportType_FileFormat_ReCap) },
				{ ImportTypes.ImportFaroLas, string.Format(Resources.ImportType_FileFormat_PointCloudForTwoType, Resources.ImportType_FileFormat_Faro, Resources.ImportType_FileFormat_LAS) },
			};

			ImportTypeNames = new Dictionary<ImportTypes, string>() {
				{ ImportTypes.ImportIFC, Resources.ImportType_FileFormat_IFCForFileDialog },
				{ ImportTypes.ImportFBX, Resources.ImportType_FileFormat_FBXForFileDialog },
				{ ImportTypes.ImportOBJ, Resources.ImportType_FileFormat_OBJForFileDialog },
				{ ImportTypes.ImportRVM, Resources.ImportType_FileFormat_RVMForFileDialog },
				{ ImportTypes.ImportGLTF, Resources.ImportType_FileFormat_GLTFForFileDialog },
				{ ImportTypes.Import12DXML, Resources.ImportType_FileFormat_12DForFileDialog },
				{ ImportTypes.ImportReCap, Resources.ImportType_FileFormat_PointCloudReCapForFileDialog },
				{ ImportTypes.ImportFaroLas, Resources.ImportType_FileFormat_PointCloudFaroAndLasForFileDialog },
			};

			FilesFilters = new Dictionary<ImportTypes, string>() {
				{ ImportTypes.ImportIFC, "*.ifc" },
				{ ImportTypes.ImportFBX, "*.fbx" },
				{ ImportTypes.ImportOBJ, "*.obj" },
				{ ImportTypes.ImportRVM, "*.rvm" },
				{ ImportTypes.ImportGLTF, "*.gltf;*.glb" },
				{ ImportTypes.Import12DXML, "*.12dxml" },
				{ ImportTypes.ImportReCap, "*.rcp;*.rcs" },
				{ ImportTypes.ImportFaroLas, "*.fls;*.fws;*.lsproj;*.las;*.laz" },
			};

			ImportTypeByFileExtension = new Dictionary<string, ImportTypes>();
			foreach (var ff in FilesFilters) {
				// Each pattern such as "*.glb" becomes the key "glb", trimmed and lowercased. If
				// an extension appears under two types, the later entry wins.
				System.Array.ForEach(ff.Value.Split(FileFilterSplitChars, System.StringSplitOptions.RemoveEmptyEntries), ext => ImportTypeByFileExtension[ext.Trim(FileFilterTrimChars).ToLower()] = ff.Key);
			}
		}

		public static string GetFileExtensions(ImportTypes type) {
			return FilesFilters.TryGetValue(type, out var result) ? result : null;
		}

		public static HostApp.Id GetHostAppIdByImportType(ImportTypes importType) {
			switch (importType) {
				case ImportTypes.None: return HostApp.Id.Unknown;
				case ImportTypes.ImportIFC: return HostApp.Id.ImportIFC;
				case ImportTypes.ImportFBX: return HostApp.Id.ImportFBX;
				case ImportTypes.ImportOBJ: return HostApp.Id.ImportOBJ;
				case ImportTypes.ImportRVM: return HostApp.Id.ImportRVM;
				case ImportTypes.ImportGLTF: return HostApp.Id.ImportGLTF;
				case ImportTypes.Import12DXML: return HostApp.Id.Import12d;
				// ReCap and Faro/LAS point clouds share the OBJ host app id.
				case ImportTypes.ImportReCap: return HostApp.Id.ImportOBJ;
				case ImportTypes.ImportFaroLas: return HostApp.Id.ImportOBJ;
				default: return HostApp.Id.Unknown;
			}
		}

		public static Dictionary<ImportTypes, string> ImportTypeNamesWithExtensions { get; }
		public static Dictionary<ImportTypes, string> ImportTypeNames { get; }
		private static Dictionary<ImportTypes, string> FilesFilters { get; }
		private static Dictionary<string, ImportTypes> ImportTypeByFileExtension { get; }

		public static string GetFileFormat(ImportTypes types) {
			return ImportTypeNames.TryGetValue(types, out var result) ? result : null;
		}

		public static string GetFileFormat(string extension) {
			var importType = GetImportType(extension);
			return ImportTypeNamesWithExtensions.TryGetValue(importType, out var result) ? result : null;
		}

		/// <summary>
		/// Keys are stored without the dot, so an extension from Path.GetExtension, such as ".ifc",
		/// is not found, and the result is default(ImportTypes). A null extension throws
		/// NullReferenceException.
		/// </summary>
		public static ImportTypes GetImportType(string extension) {
			extension = extension.ToLower();
			ImportTypeByFileExtension.TryGetValue(extension, out var importType);
			return importType;
		}
	}
}
