using static amazon.lib.Forge;
using static amazon.lib.Box;
using System;
using System.Text;
using static ralveto.Project;
using amazon.lib;
using static ForgeHelper;
using cde.util;
using loader;
using aux;
using cde.multioperations;
using cde.treetrace;
using System.Linq.Expressions;
using System.Collections.Immutable;
using embedded_viewer;
using paramData;
using ralveto;

namespace cde.maingallery
{
	/// <summary>
	/// Wraps one Box file or folder. Whether it is a folder is worked out again from Item on every
	/// read.
	/// </summary>
	public class BoxItemModel : IMainGalleryItemModel
	{
		private CDEItemFlags? _itemFlags;

		public bool IsFolder =>
		  BoxHelper.CheckIsFolder(Item);

		public string ParentId { get; }

		public ItemShort Item { get; }

		public string Name =>
		  Item.name;

		public string FileExtension { get; private set; }

		public Sheet sheetDoc { get; }

		public BoxItemModel(ItemShort itemShort, string parentId)
		{
			ParentId = parentId;
			Item = itemShort;

			// Only files can have a linked sheet; for folders and for files without a link,
			// sheetDoc stays null.
			if (IsFolder == false)
			{
				var cdeLink = BoxHelper.CreateCdeLink(itemShort);

				if (cdeLink != null)
				{
					sheetDoc = SheetsHelper.GetConnectedSheet(cdeLink.Value);
				}
			}

			// Folders keep an empty extension rather than null.
			FileExtension = string.Empty;

			if (IsFolder == false)
			{
				// Taken from the name without the dot, so a name like "plan.pdf" gives "pdf".
				FileExtension =
				  Name.GetFileExtensionNoDot();
			}
		}

		public void OpenIn(
		  MainGalleryItemOpener opener,
		  RevisionItemStruct revision,
		  bool openAsDoc)
		{
			opener.Open(this, revision, openAsDoc);
		}

		public void OpenIn(MainGalleryParentOpener opener)
		{
			opener.Open(this);
		}

		public void OpenInInfoPanel(ICdeInfoFassad cdeInfoFassad)
		{
			cdeInfoFassad.Refresh(this);
		}

		public ElementWithTitle Convert(TreeTraceItemConverter converter)
		{
			return converter.Convert(this);
		}

		public BaseMultiOperationItem Convert(MultiOperationItemConverter converter)
		{
			return converter.Convert(this);
		}

		public RevisionStory.IRevisionsHolder GetRevisionHolder()
		{
			if (Item is null || string.IsNullOrEmpty(Item.id))
			{
				return null;
			}

			return new BoxHelper.RevisionsHolder(Item.id);
		}

		public ICdeFile CreateCdeFile() =>
		  BoxHelper.CdeFile.TryCreate(Item.name, Item.id);

		public PathSource GetPathSource(IPathSourceProvider provider) =>
		  provider.GetPathSourceForItem(this);

		public bool IsMultiSelectable(IMultiOperationSelectionChecker dataProvider) =>
		  dataProvider.IsSelectable(this);

		public bool IsMultiSelected(IMultiOperationSelectionChecker dataProvider) =>
		  dataProvider.IsSelected(this);

		public bool IsMultiSelectInteractable(IMultiOperationSelectionChecker dataProvider) =>
		  dataProvider.IsInteractable(this);

		public bool IsThis(NN<IMainGalleryItemId> id) => id.nn.IsThis(this);

		public NN<IMainGalleryItemId> GetId() => new BoxItemId(Item.id).CreateNN<IMainGalleryItemId>().Value;

		public CDEId? TryGetCdeId()
		{
			// Folders and items without an id have no CDE id.
			if (Item == null || string.IsNullOrEmpty(Item.id) || IsFolder)
				return null;

			return new CDEId { fileId = Item.id, provider = "box" };
		}

		/// <summary>
		/// Worked out once and cached; call SetItemFlagsDirty to have it recomputed on the next
		/// read.
		/// </summary>
		public CDEItemFlags ItemFlags
		{
			get
			{
				if (_itemFlags == null)
				{
					_itemFlags = BoxHelper.GetItemFlags(Item);
				}
				return _itemFlags.Value;
			}
		}

		public void SetItemFlagsDirty()
		{
			_itemFlags = null;
		}

		public ILoader<string> GetThumbnailLoader()
		{
			// No loader is returned for extensions the helper does not accept, and callers must
			// allow for null.
			if (BoxHelper.CheckIsThumbnailDownloadable(FileExtension))
			{
				return BoxHelper.GetThumbnailLoader(Item);
			}
			return null;
		}

		public PropertyGridDataProviderBase GetInfoDataProvider()
		{
			if (IsFolder)
			{
				return new BoxFolderPropertyGridDataProvider(this);
			}
			else
			{
				return new BoxFilePropertyGridDataProvider(this);
			}
		}
	}
	// repeat of IForgeItemModel in cde/cde_query.cs (the fuller copy, the one the gallery builds on)
#if CDE_QUERY_REPEAT
	/// <summary>
	/// Shared view of Forge files and folders; the new members hide the base ones of the same name.
	/// </summary>
	public interface IForgeItemModel : IMainGalleryItemModel
	{
		string ParentId { get; }

		new bool IsFolder { get; }

		new string FileExtension { get; }

		new string Name { get; }

		ICdeFile CreateCdeFile();
	}
#endif
	public class ForgeFileModel : IForgeItemModel
	{
		private CDEItemFlags? _itemFlags;

		/// <summary>
		/// Unlike ContentModifiedAt and Size, this reads File without a null check.
		/// </summary>
		public string ParentId => File.parent_folder_id;

		public bool IsFolder => false;

		public string FileExtension { get; }

		public string Name => ForgeHelper.GetName(File);

		public ItemInfo File { get; }

		public Sheet sheetDoc { get; }

		public DateTime? ContentModifiedAt => File?.lastModifiedTime;

		public long? Size => File?.version?.storageSize;

		public ForgeFileModel(ItemInfo file)
		{
			File = file;

			var cdeLink = ForgeHelper.CreateCdeLink(file);

			if (cdeLink != null)
			{
				sheetDoc = SheetsHelper.GetConnectedSheet(cdeLink.Value);
			}

			// Runs after File is set, since Name is read from File.
			FileExtension = Name.GetFileExtensionNoDot();
		}

		public void OpenIn(
		  MainGalleryItemOpener opener,
		  RevisionItemStruct revision,
		  bool openAsDoc)
		{
			opener.Open(this, revision, openAsDoc);
		}

		public void OpenIn(MainGalleryParentOpener opener)
		{
			opener.Open(this);
		}

		public void OpenInInfoPanel(ICdeInfoFassad cdeInfoFassad)
		{
			cdeInfoFassad.Refresh(this);
		}

		public ElementWithTitle Convert(TreeTraceItemConverter converter)
		{
			return converter.Convert(this);
		}

		public BaseMultiOperationItem Convert(MultiOperationItemConverter converter)
		{
			return converter.Convert(this);
		}

		public RevisionStory.IRevisionsHolder GetRevisionHolder()
		{
			if (File is null || string.IsNullOrEmpty(File.id))
			{
				return null;
			}

			return new ForgeHelper.RevisionsHolder(File.id);
		}

		public ICdeFile CreateCdeFile() =>
		  ForgeHelper.CdeFile.TryCreate(
			ForgeHelper.GetName(File),
			File.id);

		public PathSource GetPathSource(IPathSourceProvider provider) =>
		  provider.GetPathSourceForItem(this);

		public bool IsMultiSelectable(IMultiOperationSelectionChecker dataProvider) =>
		  dataProvider.IsSelectable(this);

		public bool IsMultiSelected(IMultiOperationSelectionChecker dataProvider) =>
		  dataProvider.IsSelected(this);

		public bool IsMultiSelectInteractable(IMultiOperationSelectionChecker dataProvider) =>
		  dataProvider.IsInteractable(this);

		public bool IsThis(NN<IMainGalleryItemId> id) => id.nn.IsThis(this);

		public NN<IMainGalleryItemId> GetId() => new ForgeItemId(File.id).CreateNN<IMainGalleryItemId>().Value;

		public CDEId? TryGetCdeId()
		{
			if (File == null || string.IsNullOrEmpty(File.id))
				return null;

			return new CDEId
			{
				fileId = File.id,
				provider = "forge"
			};
		}

		public CDEItemFlags ItemFlags
		{
			get
			{
				if (_itemFlags == null)
				{
					_itemFlags = ForgeHelper.GetFileFlags(File);
				}
				return _itemFlags.Value;
			}
		}
		public void SetItemFlagsDirty()
		{
			_itemFlags = null;
		}

		public ILoader<string> GetThumbnailLoader()
		{
			// A file with no version is passed on as null; what happens then is up to the helper.
			return ForgeHelper.GetThumbnailLoader(File.version);
		}

		public PropertyGridDataProviderBase GetInfoDataProvider()
		{
			return new ForgeFilePropertyGridDataProvider(this);
		}
	}
	/// <summary>
	/// Folders have no extension, size, sheet, revisions, CDE file or thumbnail.
	/// </summary>
	public class ForgeFolderModel : IForgeItemModel
	{
		private CDEItemFlags? _itemFlags;

		public string ParentId => Folder.parent_folder_id;

		public bool IsFolder => true;

		public string FileExtension => "";

		public string Name => ForgeHelper.GetName(Folder);

		public FolderInfo Folder { get; }

		public DateTime? ContentModifiedAt => Folder?.lastModifiedTime;

		public long? Size => null;

		public Sheet sheetDoc => null;

		public ForgeFolderModel(FolderInfo folder)
		{
			Folder = folder;
		}

		public void OpenInInfoPanel(ICdeInfoFassad cdeInfoFassad)
		{
			cdeInfoFassad.Refresh(this);
		}

		public ElementWithTitle Convert(TreeTraceItemConverter converter)
		{
			return converter.Convert(this);
		}

		public BaseMultiOperationItem Convert(MultiOperationItemConverter converter)
		{
			return converter.Convert(this);
		}

		public RevisionStory.IRevisionsHolder GetRevisionHolder()
		{
			return null;
		}

		public void OpenIn(
		  MainGalleryItemOpener opener,
		  RevisionItemStruct revision,
		  bool openAsDoc)
		{
			// Revision and openAsDoc are ignored; a folder always opens the same way.
			opener.Open(this);
		}

		public void OpenIn(MainGalleryParentOpener opener)
		{
			opener.Open(this);
		}

		public ICdeFile CreateCdeFile() => null;

		public PathSource GetPathSource(IPathSourceProvider provider) =>
			  provider.GetPathSourceForItem(this);

		public bool IsMultiSelectable(IMultiOperationSelectionChecker dataProvider) =>
		  dataProvider.IsSelectable(this);

		public bool IsMultiSelected(IMultiOperationSelectionChecker dataProvider) =>
		  dataProvider.IsSelected(this);

		public bool IsMultiSelectInteractable(IMultiOperationSelectionChecker dataProvider) =>
		  dataProvider.IsInteractable(this);

		public bool IsThis(NN<IMainGalleryItemId> id) => id.nn.IsThis(this);

		public NN<IMainGalleryItemId> GetId() => new ForgeItemId(Folder.id).CreateNN<IMainGalleryItemId>().Value;

		public CDEId? TryGetCdeId() => null;
		public CDEItemFlags ItemFlags
		{
			get
			{
				if (_itemFlags == null)
				{
					_itemFlags = ForgeHelper.GetFolderFlags(Folder);
				}
				return _itemFlags.Value;
			}
		}
		public void SetItemFlagsDirty()
		{
			_itemFlags = null;
		}

		public ILoader<string> GetThumbnailLoader()
		{
			return null;
		}

		public PropertyGridDataProviderBase GetInfoDataProvider()
		{
			return new ForgeFolderPropertyGridDataProvider(this);
		}
	}
	/// <summary>
	/// The base constructor runs first, so Item, FileExtension and ModificationDate are set before
	/// File.
	/// </summary>
	public sealed class AsiteFileModel : AsiteItemModel
	{
		public amazon.lib.CDE.Asite.File File { get; }

		public AsiteFileModel(amazon.lib.CDE.Asite.File file) : base(file)
		{
			File = file;

			// A sheet is linked only when a CDE link can be made from the file; otherwise sheetDoc
			// stays null.
			var cdeLink = AsiteHelper.CreateCdeLink(file);
			if (cdeLink != null)
			{
				sheetDoc = SheetsHelper.GetConnectedSheet(cdeLink.Value);
			}
		}

		public override bool IsFolder => false;
		public override Sheet sheetDoc { get; }

		#region Method IMainGalleryItemModel

		public override void OpenIn(MainGalleryItemOpener opener, RevisionItemStruct revision, bool openAsDoc)
		{
			opener.Open(this, revision, openAsDoc);
		}

		public override ElementWithTitle Convert(TreeTraceItemConverter converter)
		{
			return converter.Convert(this);
		}

		public override BaseMultiOperationItem Convert(MultiOperationItemConverter converter)
		{
			return converter.Convert(this);
		}

		public override ICdeFile CreateCdeFile() =>
		  AsiteHelper.CdeFile.TryCreate(File.name, File.id);

		public override bool IsMultiSelectable(IMultiOperationSelectionChecker dataProvider) =>
		  dataProvider.IsSelectable(this);

		public override bool IsMultiSelected(IMultiOperationSelectionChecker dataProvider) =>
		  dataProvider.IsSelected(this);

		public override bool IsMultiSelectInteractable(IMultiOperationSelectionChecker dataProvider) =>
		  dataProvider.IsInteractable(this);

		public override RevisionStory.IRevisionsHolder GetRevisionHolder()
		{
			// A file without an id has no revisions and no CDE id.
			if (File?.id == null)
			{
				return null;
			}

			return new AsiteHelper.RevisionsHolder(File.id);
		}

		public override CDEId? TryGetCdeId()
		{
			if (File?.id == null)
				return null;

			return new CDEId
			{
				fileId = File.id.CDELinkId,
				provider = "asite"
			};
		}

		public override PropertyGridDataProviderBase GetInfoDataProvider()
		{
			return new AsiteFilePropertyGridDataProvider(this);
		}
		#endregion
	}

	/// <summary>
	/// IsRootFolder comes only from the caller; nothing here derives it from the folder.
	/// </summary>
	public sealed class AsiteFolderModel : AsiteItemModel
	{
		public amazon.lib.CDE.Asite.Folder Folder { get; }
		public bool IsRootFolder { get; }

		public AsiteFolderModel(amazon.lib.CDE.Asite.Folder folder, bool isRootFolder) : base(folder)
		{
			IsRootFolder = isRootFolder;
			Folder = folder;
		}

		public override bool IsFolder => true;
		public override Sheet sheetDoc { get => null; }

		#region Method IMainGalleryItemModel

		public override void OpenIn(MainGalleryItemOpener opener, RevisionItemStruct revision, bool openAsDoc)
		{
			opener.Open(this, revision, openAsDoc);
		}

		public override ElementWithTitle Convert(TreeTraceItemConverter converter)
		{
			return converter.Convert(this);
		}

		public override BaseMultiOperationItem Convert(MultiOperationItemConverter converter)
		{
			return converter.Convert(this);
		}

		public override ICdeFile CreateCdeFile() =>
			null;

		public override bool IsMultiSelectable(IMultiOperationSelectionChecker dataProvider) =>
		  dataProvider.IsSelectable(this);

		public override bool IsMultiSelected(IMultiOperationSelectionChecker dataProvider) =>
		  dataProvider.IsSelected(this);

		public override bool IsMultiSelectInteractable(IMultiOperationSelectionChecker dataProvider) =>
		  dataProvider.IsInteractable(this);

		public override RevisionStory.IRevisionsHolder GetRevisionHolder()
		{
			return null;
		}

		public override CDEId? TryGetCdeId() => null;

		public override PropertyGridDataProviderBase GetInfoDataProvider()
		{
			return new AsiteFolderPropertyGridDataProvider(this);
		}

		#endregion
	}

	/// <summary>
	/// Holds what Asite files and folders share; subclasses supply the folder flag, the sheet and
	/// the type-specific calls.
	/// </summary>
	public abstract class AsiteItemModel : IAsiteItemModel
	{
		private CDEItemFlags? _itemFlags;

		public CDEItemFlags ItemFlags
		{
			get
			{
				// Copies the cached value into a local, or computes it when the cache is empty, so
				// one read both fills the cache and returns the value.
				if (_itemFlags is not {} itemFlags)
				{
					itemFlags = AsiteHelper.GetItemFlags(Item);
					_itemFlags = itemFlags;
				}
				return itemFlags;
			}
		}

		/// <summary>
		/// A new Id is made from ParentFolderID on every read.
		/// </summary>
		public ralveto.CDE.Asite.Id ParentId => new ralveto.CDE.Asite.Id(Item.ParentFolderID);

		public DateTime? ModificationDate { get; }

		public string Name => Item.Name;

		public string FileExtension { get; }

		public amazon.lib.CDE.Asite.Item Item { get; }

		public AsiteItemModel(amazon.lib.CDE.Asite.Item item)
		{
			Item = item;
			// Read through Name, so a null item throws here even though ModificationDate below
			// allows a null item.
			FileExtension = Name.GetFileExtensionNoDot();
			ModificationDate = item?.TryGetModifiedDate();
		}

		public void SetItemFlagsDirty()
		{
			_itemFlags = null;
		}

		#region Interface IAsiteItemModel
		public abstract bool IsFolder { get; }
		public abstract Sheet sheetDoc { get; }
		#endregion

		#region Method IMainGalleryItemModel
		public void OpenIn(MainGalleryParentOpener opener)
		{
			opener.Open(this);
		}

		public void OpenInInfoPanel(ICdeInfoFassad cdeInfoFassad)
		{
			cdeInfoFassad.Refresh(this);
		}

		public PathSource GetPathSource(IPathSourceProvider provider) =>
		  provider.GetPathSourceForItem(this);

		public bool IsThis(NN<IMainGalleryItemId> id) => id.nn.IsThis(this);

		public NN<IMainGalleryItemId> GetId() => new AsiteItemId(Item.id).CreateNN<IMainGalleryItemId>().Value;

		/// <summary>
		/// Asite items never supply a thumbnail.
		/// </summary>
		public ILoader<string> GetThumbnailLoader()
		{
			return null;
		}
		#endregion

		#region Method IAsiteItemModel
		public abstract void OpenIn(MainGalleryItemOpener opener, embedded_viewer.RevisionItemStruct revision, bool openAsDoc);

		public abstract ElementWithTitle Convert(TreeTraceItemConverter converter);

		public abstract BaseMultiOperationItem Convert(MultiOperationItemConverter converter);

		public abstract ICdeFile CreateCdeFile();

		public abstract bool IsMultiSelectable(IMultiOperationSelectionChecker dataProvider);
		public abstract bool IsMultiSelected(IMultiOperationSelectionChecker dataProvider);
		public abstract bool IsMultiSelectInteractable(IMultiOperationSelectionChecker dataProvider);

		public abstract RevisionStory.IRevisionsHolder GetRevisionHolder();

		public abstract CDEId? TryGetCdeId();

		public abstract PropertyGridDataProviderBase GetInfoDataProvider();
		#endregion
	}
}
