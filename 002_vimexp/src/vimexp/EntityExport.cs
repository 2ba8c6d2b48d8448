using amazon.lib;
using ralveto;
using ralveto.db;
using System;
using System.Collections.Generic;
using System.Linq;

namespace vimexp {
	/// <summary>
	/// Writes exported model items, their properties and model-level data into an EntityStorage.
	/// After Done the storage reference is null, so any further call on this instance fails.
	/// </summary>
	public class EntityExport {
		private static readonly string NwTypeAttribScene = PellaTia.Resources.NwTypeAttribScene;
		private static readonly string NwTypeAttribLink = PellaTia.Resources.NwTypeAttribLink;

		protected EntityStorage storage;
		/// <summary>
		/// Every read returns the storage's shared scratch attribute. Callers overwrite its fields
		/// before each AddAttribute, so it must not be held across calls.
		/// </summary>
		protected AttribBase TempAttrib => storage.TempAttrib;

		public static EntityExport Create(EntityStorage storage) => new EntityExport(storage);

		public static IModelAttributesExporter CreateModelAttributesExporter(string filePath, vim.ExportParams exportParams)
			=> new ImportedModelAttributesExporter(filePath, exportParams);

		public EntityExport(EntityStorage storage) {
			this.storage = storage;
		}

		public int StartEntity() => storage.StartEntity();

		/// <summary>
		/// Writes the property set for one exported mesh node. It includes ExportLogicVersion,
		/// which ModelExportSkip compares later. Leaving that value out makes every later import of
		/// the model run again.
		/// </summary>
		public void AddModelNodeCommonProperties(int itemId, ulong evvirelId, string evvirelSceneId, vim.VimedTreeNode node, long exportTimeTicks, string exportAuthor, string productVersion) {
			storage.AddAttribute(itemId, EntityAttributes.NwTypeAttrib, NwTypeAttribLink);
			storage.AddAttribute(itemId, EntityAttributes.EvvirelSceneIdAttrib, evvirelSceneId);
			storage.AddAttribute(itemId, EntityAttributes.EvvirelIdAttrib, evvirelId);
			storage.AddAttribute(itemId, EntityAttributes.EvvirelSceneNodeDataAttrib, node);
			storage.AddAttribute(itemId, EntityAttributes.EvvirelNodeTypeAttrib, (long)vim.NodeType_e.Mesh);
			storage.AddAttribute(itemId, EntityAttributes.EvvirelExportTimeStampAttrib, exportTimeTicks);
			storage.AddAttribute(itemId, EntityAttributes.EvvirelExportAuthorAttrib, exportAuthor);
			storage.AddAttribute(itemId, EntityAttributes.EvvirelExportVersionAttrib, productVersion);
			storage.AddAttribute(itemId, EntityAttributes.EvvirelExportLogicVersionAttrib, ModelExportSkip.ExportLogicVersion);
		}

		/// <summary>
		/// Positionings are stored on entity 1, a fixed id for model-level data rather than a
		/// per-item id.
		/// </summary>
		public void SavePositioningsToDb(IEnumerable<vim.Positioning> positionings) {
			var bytesOfPositionings = vim.Positionings.SerializeToBytes(new vim.Positionings { list = positionings.ToList() });
			storage.AddAttribute(1, EntityAttributes.EvvirelPositioningAttrib, bytesOfPositionings);
		}

		/// <summary>
		/// Also stored on entity 1, under a separate attribute, so it does not overwrite the
		/// positionings saved by SavePositioningsToDb.
		/// </summary>
		public void SaveCustomPositioningsToDb(IEnumerable<vim.Positioning> positionings) {
			var bytesOfPositionings = vim.Positionings.SerializeToBytes(new vim.Positionings { list = positionings.ToList() });
			storage.AddAttribute(1, EntityAttributes.EvvirelCustomPositioningAttrib, bytesOfPositionings);
		}

		/// <summary>
		/// Writes the root scene node of a CAD model. The authoring tool is added only when it is
		/// not null. The export time is stored as DateTime ticks.
		/// </summary>
		public void AddCadRootNodeProperties(int entityId, string cadModelName, string cadModelFilePath, string authoringToolName, DateTime exportTime, string exportAuthor, ulong evvirelId, vim.HostApp.Id hostAppId) {
			storage.AddAttribute(entityId, EntityAttributes.NwNameAttrib, cadModelName);
			storage.AddAttribute(entityId, EntityAttributes.NwTypeAttrib, NwTypeAttribScene);
			storage.AddAttribute(entityId, EntityAttributes.NwSourceFileNameAttrib, cadModelFilePath);
			if (authoringToolName != null) {
				storage.AddAttribute(entityId, EntityAttributes.EvvirelAuthoringToolAttrib, authoringToolName);
			}
			storage.AddAttribute(entityId, EntityAttributes.EvvirelHostAppIdAttrib, (ulong)hostAppId);
			storage.AddAttribute(entityId, EntityAttributes.EvvirelExportTimeStampAttrib, exportTime.Ticks);
			storage.AddAttribute(entityId, EntityAttributes.EvvirelExportAuthorAttrib, exportAuthor);
			// An empty node object is stored on purpose here, not the root node itself.
			storage.AddAttribute(entityId, EntityAttributes.EvvirelSceneNodeDataAttrib, new vim.VimedTreeNode());  // Логически опрвильно это именно так, а не так, чтобы писать объект корневого узла. Поэтому можно будет отказаться от сериализации/десериализации объекта VimedTreeNode в коде сцен.
			storage.AddAttribute(entityId, EntityAttributes.EvvirelNodeTypeAttrib, (long)vim.NodeType_e.Mesh);
			storage.AddAttribute(entityId, EntityAttributes.EvvirelIdAttrib, evvirelId);
			storage.AddAttribute(entityId, EntityAttributes.EvvirelExportVersionAttrib, ralveto.Utils.ProductVerWeb);
		}

		public void AddPersistentOptionsProperty(int entityId, vim.PersistentExportOptions persistentOptions) {
			storage.AddAttribute(entityId, EntityAttributes.RootModelPersistentExportOptionsAttrib, vim.PersistentExportOptions.SerializeToBytes(persistentOptions));
		}

		/// <summary>
		/// A null category or key display name falls back to vim.Constants.DisplayName of the
		/// internal name.
		/// </summary>
		protected void AddNativeProperty(int item_id, string category_name, string category_display_name, string key, string keyDisplayName, string s_value, AttribBase.ValueType valueType = AttribBase.ValueType.String) {
			AttribBase attr = TempAttrib;
			attr.category_name = category_name;
			attr.category_display_name = category_display_name ?? vim.Constants.DisplayName(category_name);
			attr.name = key;
			attr.display_name = keyDisplayName ?? vim.Constants.DisplayName(key);
			attr.value_type = (int)valueType;

			storage.AddAttribute(item_id, attr, s_value);
		}

		/// <summary>
		/// Null and empty strings are never stored. When a checker is given, a value it has already
		/// seen is dropped. Values of type int and uint are widened to long. Types without a case
		/// of their own, including null, are stored as their ToString text.
		/// </summary>
		protected void AddAttributeValue(AttribBase attrib, object value, int itemId, DuplicatePropertiesChecker checker = null) {
			if (value is string strValue && string.IsNullOrEmpty(strValue))
				return;

			// A null checker gives null, which ?? turns into false, so the property is kept. Only
			// an explicit false from Check skips it.
			if (!checker?.Check(attrib, value) ?? false)
				return;

			switch (value) {
				case int intValue:
					storage.AddAttribute(itemId, attrib, (long)intValue);
					return;

				case uint uintValue:
					storage.AddAttribute(itemId, attrib, (long)uintValue);
					return;

				case long longValue:
					storage.AddAttribute(itemId, attrib, longValue);
					return;

				case ulong ulongValue:
					storage.AddAttribute(itemId, attrib, ulongValue);
					return;

				case double doubleValue:
					storage.AddAttribute(itemId, attrib, doubleValue);
					return;

				case byte[] bytesValue:
					storage.AddAttribute(itemId, attrib, bytesValue);
					return;

				case vim.VimedTreeNode nodeValue:
					storage.AddAttribute(itemId, attrib, nodeValue);
					return;

				default:
					string defaultValue = value?.ToString() ?? string.Empty;
					storage.AddAttribute(itemId, attrib, defaultValue);
					return;
			}
		}

		/// <summary>
		/// The duplicate check runs here, and AddAttributeValue is called without a checker.
		/// Passing the checker on as well would find the value already recorded and drop it.
		/// </summary>
		protected void AddTypedPropertyWithInternalNames(object value, string displayName, string name, string categoryDisplayName, string categoryName, int itemId, AttribBase.ValueType type, DuplicatePropertiesChecker checker = null) {
			var attrib = GetAttrib(displayName, name, categoryDisplayName, categoryName, type);
			if (!checker?.Check(attrib, value) ?? false)
				return;

			AddAttributeValue(attrib, value, itemId);
		}

		/// <summary>
		/// Only a null or empty value is skipped; whitespace strings are still stored.
		/// </summary>
		protected void AddGroupProperty(string name, string value, string categoryName, int itemId, DuplicatePropertiesChecker checker = null) {
			if (string.IsNullOrEmpty(value))
				return;

			var attrib = GetAttrib(name, categoryName, AttribBase.ValueType.String);
			if (!checker?.Check(attrib, value) ?? false)
				return;
			storage.AddAttribute(itemId, attrib, value);
		}

		protected void AddTypedGroupProperty(string name, long value, string categoryName, int itemId, AttribBase.ValueType type, DuplicatePropertiesChecker checker = null) {
			var attrib = GetAttrib(name, categoryName, type);
			if (!checker?.Check(attrib, value) ?? false)
				return;
			storage.AddAttribute(itemId, attrib, value);
		}

		protected void AddTypedGroupProperty(string name, ulong value, string categoryName, int itemId, AttribBase.ValueType type, DuplicatePropertiesChecker checker = null) {
			var attrib = GetAttrib(name, categoryName, type);
			if (!checker?.Check(attrib, value) ?? false)
				return;
			storage.AddAttribute(itemId, attrib, value);
		}

		protected void AddTypedGroupProperty(string name, string value, string categoryName, int itemId, AttribBase.ValueType type, DuplicatePropertiesChecker checker = null) {
			var attrib = GetAttrib(name, categoryName, type);
			if (!checker?.Check(attrib, value) ?? false)
				return;
			storage.AddAttribute(itemId, attrib, value);
		}

		protected void AddTypedGroupProperty(string name, double value, string categoryName, int itemId, AttribBase.ValueType type, DuplicatePropertiesChecker checker = null) {
			var attrib = GetAttrib(name, categoryName, type);
			if (!checker?.Check(attrib, value) ?? false)
				return;
			storage.AddAttribute(itemId, attrib, value);
		}

		protected void AddTypedGroupProperty(string name, byte[] value, string categoryName, int itemId, AttribBase.ValueType type, DuplicatePropertiesChecker checker = null) {
			var attrib = GetAttrib(name, categoryName, type);
			if (!checker?.Check(attrib, value) ?? false)
				return;
			storage.AddAttribute(itemId, attrib, value);
		}

		protected void AddTypedGroupProperty(string name, vim.VimedTreeNode value, string categoryName, int itemId, AttribBase.ValueType type, DuplicatePropertiesChecker checker = null) {
			var attrib = GetAttrib(name, categoryName, type);
			if (!checker?.Check(attrib, value) ?? false)
				return;
			storage.AddAttribute(itemId, attrib, value);
		}

		/// <summary>
		/// Provide display names and internal names for attribute. Also provide display names for category
		/// some of the attributes that are grouped by display names are not grouped by internal names
		/// </summary>
		private AttribBase GetAttrib(string displayName, string categoryDisplayName, AttribBase.ValueType type) {
			AttribBase attrib = TempAttrib;
			attrib.category_display_name = categoryDisplayName ?? EntityAttributes.NwNameAttrib.category_display_name;
			if (attrib.category_display_name == EntityAttributes.NwNameAttrib.category_display_name)
				attrib.category_name = EntityAttributes.NwNameAttrib.category_name;
			else
				attrib.category_name = null;

			attrib.display_name = displayName;
			attrib.name = null;
			attrib.value_type_enum = type;
			return attrib;
		}

		/// <summary>
		/// Provide display names and internal names for attribute. Also provide display names for category
		/// some of the attributes that are grouped by display names are not grouped by internal names
		/// </summary>
		private AttribBase GetAttrib(string displayName, string name, string categoryDisplayName, string categoryName, AttribBase.ValueType type) {
			AttribBase attrib = TempAttrib;
			attrib.category_display_name = categoryDisplayName ?? EntityAttributes.NwNameAttrib.category_display_name;
			attrib.category_name = categoryName;

			attrib.display_name = displayName;
			attrib.name = name;
			attrib.value_type_enum = type;
			return attrib;
		}

		public void ExportCategoryAttributes(int itemId, string categoryName, string categoryType) {
			storage.AddAttribute(itemId, EntityAttributes.NwNameAttrib, categoryName);
			storage.AddAttribute(itemId, EntityAttributes.NwTypeAttrib, categoryType);
		}

		public virtual void DoneEntity() {
			// Always passes -1 as the item id. Subclasses can override this to supply their own
			// id.
			int itemId = -1;
			storage.DoneEntity(itemId);
		}

		/// <summary>
		/// Calling this twice is harmless: the second call sees a null storage and returns.
		/// </summary>
		public void Done() {
			if (storage == null)
				return;

			storage.Done();
			storage = null;
		}

		/// <summary>
		/// Collects the file's modification date and its serialized options when constructed.
		/// Export writes the values captured at that moment, so a file that changes between
		/// construction and Export is recorded with its older state.
		/// </summary>
		protected class ImportedModelAttributesExporter : IModelAttributesExporter {
			public ImportedModelAttributesExporter(string filePath, vim.ExportParams exportParams) {
				FilePath = filePath;
				FileLastModifDate = GetFileModifDate(filePath);
				ExportOptions = GetSerializedOptions(filePath, exportParams);
			}

			private string FilePath { get; }
			private DateTime? FileLastModifDate { get; }
			private byte[] ExportOptions { get; }

			public void Export(EntityExport entityExport, int itemId) {
				StoreCommonModelAttributes(entityExport, itemId, FilePath);
				StoreExportOptions(entityExport, itemId);
				// Runs last, so a subclass override can add attributes after the common ones.
				ExportSpecificAttributes(entityExport, itemId);
			}

			protected virtual void ExportSpecificAttributes(EntityExport entityExport, int itemId) {
			}

			private void StoreCommonModelAttributes(EntityExport entityExport, int itemId, string filePath) {
				var storage = entityExport.storage;
				var fileName = System.IO.Path.GetFileName(filePath);

				storage.AddAttribute(itemId, EntityAttributes.NwNameAttrib, fileName);
				storage.AddAttribute(itemId, EntityAttributes.NwSourceFileNameAttrib, filePath);

				// The date is null when reading it failed. The attribute is then left out, and
				// IsSameFileLastModifiedDate returns false, so the model is imported again.
				if (FileLastModifDate != null) {
					var fileLastTicks = FileLastModifDate.Value.Ticks;
					// UTC ticks, the same unit that ModelExportSkip.IsSameFileLastModifiedDate
					// compares against.
					storage.AddAttribute(itemId, EntityAttributes.EvvirelModelModifiedDate, fileLastTicks);
				}
			}

			private void StoreExportOptions(EntityExport entityExport, int itemId) {
				// An empty array means the extension could not be read, so nothing is stored.
				// IsSameExportOptions then returns false.
				if (ExportOptions == null || !ExportOptions.Any())
					return;

				entityExport.storage.AddAttribute(itemId, EntityAttributes.EvvirelModelState, ExportOptions);
			}

			private static byte[] GetSerializedOptions(string filePath, vim.ExportParams exportParams) {
				string extension = null;
				try {
					extension = System.IO.Path.GetExtension(filePath);
				} catch (Exception e) {
					Log.Write(e.ToString());
				}

				if (extension == null)
					return Array.Empty<byte>();

				// The same serialization that IsSameExportOptions compares byte for byte. Both
				// must stay identical, or no import can ever be skipped.
				return Model.PublishOptionsSerializer.Serialize(ImportTypesConverter.GetImportType(extension), exportParams);
			}

			/// <summary>
			/// Returns null instead of throwing when the file time cannot be read.
			/// </summary>
			private static DateTime? GetFileModifDate(string filePath) {
				DateTime? date = null;

				try {
					date = System.IO.File.GetLastWriteTimeUtc(filePath);
				} catch (Exception e) {
					Log.Write(e.ToString());
				}

				return date;
			}
		}
	}
}
