/*
 * Matches gallery items to ids per provider, with one id class for each of Asite, Box, Forge,
 * Procore and Sharepoint. Each class wraps that provider's key and has an IsThis overload for
 * every model kind; overloads for other providers' models return false. Models call
 * id.nn.IsThis(this), so the overload is chosen by the model's own type. IsSame is true only when
 * both ids are the same class and hold equal keys.
 */
using System;
using aux;
using static ralveto.CDE.Asite;

namespace cde.maingallery
{
	public class AsiteItemId : IMainGalleryItemId
	{
		/// <summary>
		/// Compared by Equals in IsSame but by == against model.Item.id in IsThis(AsiteItemModel).
		/// </summary>
		private readonly ralveto.CDE.Asite.Id _id;
		public AsiteItemId(ralveto.CDE.Asite.Id id)
		{
			_id = id;
		}
		public bool IsSame(IMainGalleryItemId other)
		{
			// The type pattern rejects null and ids of other classes before any key is read.
			return other is AsiteItemId asite && asite._id.Equals(_id);
		}

		public bool IsThis(BoxItemModel model)
		{
			return false;
		}

		public bool IsThis(ProcoreFileModel model)
		{
			return false;
		}

		public bool IsThis(ProcoreFolderModel model)
		{
			return false;
		}

		public bool IsThis(ForgeFileModel model)
		{
			return false;
		}

		public bool IsThis(ForgeFolderModel model)
		{
			return false;
		}

		public bool IsThis(SharepointFileModel model)
		{
			return false;
		}

		public bool IsThis(SharepointFolderModel model)
		{
			return false;
		}

		public bool IsThis(SharepointLibraryModel model)
		{
			return false;
		}

		public bool IsThis(AsiteItemModel model)
		{
			// Covers both Asite files and folders, because both derive from AsiteItemModel, whose
			// IsThis passes itself as that base type.
			return model.Item.id == _id;
		}
	}
	public class BoxItemId : IMainGalleryItemId
	{
		private string id;
		public BoxItemId(string id)
		{
			this.id = id;

		}

		public bool IsSame(IMainGalleryItemId other)
		{
			// String == compares by value, so two Box ids both holding null count as the same.
			return other is BoxItemId box && id == box.id;
		}

		public bool IsThis(BoxItemModel model)
		{
			// One overload serves Box files and folders alike, since BoxItemModel wraps either in
			// Item.
			return id == model.Item.id;
		}

		public bool IsThis(ProcoreFileModel model)
		{
			return false;
		}

		public bool IsThis(ProcoreFolderModel model)
		{
			return false;
		}

		public bool IsThis(ForgeFileModel model)
		{
			return false;
		}

		public bool IsThis(ForgeFolderModel model)
		{
			return false;
		}

		public bool IsThis(SharepointFileModel model)
		{
			return false;
		}

		public bool IsThis(SharepointFolderModel model)
		{
			return false;
		}

		public bool IsThis(SharepointLibraryModel model)
		{
			return false;
		}

		public bool IsThis(AsiteItemModel model)
		{
			return false;
		}
	}
	public class ForgeItemId : IMainGalleryItemId
	{
		private string id;
		public ForgeItemId(string id)
		{
			this.id = id;
		}
		public bool IsSame(IMainGalleryItemId other)
		{
			return other is ForgeItemId forge && id == forge.id;
		}

		public bool IsThis(BoxItemModel model)
		{
			return false;
		}

		public bool IsThis(ProcoreFileModel model)
		{
			return false;
		}

		public bool IsThis(ProcoreFolderModel model)
		{
			return false;
		}

		public bool IsThis(ForgeFileModel model)
		{
			// A null model or a model without File gives false instead of throwing.
			if (model == null || model.File == null)
			{
				return false;
			}
			// Forge file and folder ids are kept as the same kind of string, so one ForgeItemId
			// can be tested against either model kind.
			return id == model.File.id;
		}

		public bool IsThis(ForgeFolderModel model)
		{
			if (model == null || model.Folder == null)
			{
				return false;
			}
			return id == model.Folder.id;
		}

		public bool IsThis(SharepointFileModel model)
		{
			return false;
		}

		public bool IsThis(SharepointFolderModel model)
		{
			return false;
		}

		public bool IsThis(SharepointLibraryModel model)
		{
			return false;
		}

		public bool IsThis(AsiteItemModel model)
		{
			return false;
		}
	}
	public class ProcoreItemId : IMainGalleryItemId
	{
		/// <summary>
		/// Nullable, and compared with lifted ==: null equals null, and null never equals a value.
		/// </summary>
		private long? id;

		public ProcoreItemId(long? id)
		{
			this.id = id;
		}
		public bool IsSame(IMainGalleryItemId other)
		{
			return other is ProcoreItemId pr && id == pr.id;
		}

		public bool IsThis(BoxItemModel model)
		{
			return false;
		}

		public bool IsThis(ProcoreFileModel model)
		{
			// For example, id 42 and model.File.id 42 give true; id null and 42 give false.
			return id == model.File.id;
		}

		public bool IsThis(ProcoreFolderModel model)
		{
			return id == model.Folder.id;
		}

		public bool IsThis(ForgeFileModel model)
		{
			return false;
		}

		public bool IsThis(ForgeFolderModel model)
		{
			return false;
		}

		public bool IsThis(SharepointFileModel model)
		{
			return false;
		}

		public bool IsThis(SharepointFolderModel model)
		{
			return false;
		}

		public bool IsThis(SharepointLibraryModel model)
		{
			return false;
		}

		public bool IsThis(AsiteItemModel model)
		{
			return false;
		}
	}
	public class SharepointItemId : IMainGalleryItemId
	{
		private string id;
		public SharepointItemId(string id)
		{
			this.id = id;
		}
		public bool IsSame(IMainGalleryItemId other)
		{
			return other is SharepointItemId sh && id == sh.id;
		}

		public bool IsThis(BoxItemModel model)
		{
			return false;
		}

		public bool IsThis(ProcoreFileModel model)
		{
			return false;
		}

		public bool IsThis(ProcoreFolderModel model)
		{
			return false;
		}

		public bool IsThis(ForgeFileModel model)
		{
			return false;
		}

		public bool IsThis(ForgeFolderModel model)
		{
			return false;
		}

		public bool IsThis(SharepointFileModel model)
		{
			return id == model.File.id;
		}

		public bool IsThis(SharepointFolderModel model)
		{
			return id == model.Folder.id;
		}

		/// <summary>
		/// Libraries are matched through their Folder's id, the same way as folders, so an id equal
		/// to both a library's and a folder's Folder.id matches both models.
		/// </summary>
		public bool IsThis(SharepointLibraryModel model)
		{
			return id == model.Folder.id;
		}

		public bool IsThis(AsiteItemModel model)
		{
			return false;
		}
	}
}
