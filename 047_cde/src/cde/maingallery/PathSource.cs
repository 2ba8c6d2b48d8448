/*
 * Builds the breadcrumb path for one folder in the main gallery: an ordered list of elements from
 * the root down to the folder, which a path builder turns into display items. Each factory pairs
 * an identity with either a preset element list or a loader (ILoadable); the constructor
 * subscribes to the loader and starts it. Loaders report elements from the folder upward, so each
 * one is prepended, and OnRefresh fires after each arrival and on completion so callers can
 * re-read GetPBElements. Clones copy the list but share the loader, and every PathSource
 * subscribed to it detaches itself when it completes.
 */
using static amazon.lib.Forge;
using static amazon.lib.Box;
using System;
using System.Collections.Generic;
using amazon.lib;
using cde.treetrace;
using cde.util;
using UnityEngine;
using static ralveto.CDE.Asite;
using vim;
using static vim.ProjectExternalLinks;
using static amazon.lib.CDE.SharePoint;

namespace cde.maingallery
{
	/// <summary>
	/// Source for path building and reloading at any moment.
	/// </summary>
	public class PathSource
	{
		/// <summary>
		/// Compared by IsSame; passed unchanged to every clone, so clones of a source still match
		/// the source even when their element lists differ.
		/// </summary>
		private readonly IMainGalleryItemId identity;
		/// <summary>
		/// Kept in root-to-leaf order: elements received from the loader are inserted at the front,
		/// and CloneAppendedWith adds at the end.
		/// </summary>
		private readonly List<Element> loadedElements;
		/// <summary>
		/// Null for sources built from a preset list, and set to null once the loader completes or
		/// a clone drops it for a new root; while set, GetPBElements adds a loading indicator if it
		/// is still loading.
		/// </summary>
		private ILoadable loadable;
		public event Action OnRefresh;

		/// <summary>
		/// The field is assigned before subscribing and calling Load because a loader with
		/// preloaded data can dispatch and complete synchronously inside Load, and
		/// HandleLoadableComplete then reads and clears this field before the constructor returns.
		/// </summary>
		private PathSource(IMainGalleryItemId identity, List<Element> loadedElements, ILoadable loadable)
		{
			this.identity = identity;
			this.loadedElements = loadedElements ?? new List<Element>();
			this.loadable = loadable;

			if (loadable != null)
			{
				loadable.OnComplete += HandleLoadableComplete;
				loadable.OnReceivedElement += HandleLoadedElement;

				// A clone created while the shared loader is running only subscribes, so it
				// receives the remaining elements without a second load.
				if (!loadable.IsLoading)
				{
					loadable.Load();
				}
			}
		}

		/// <summary>
		/// Returns a new source one level deeper; the original is left untouched because
		/// CreateClone copies the list. Appending a shortcut element starts a fresh path that holds
		/// only that element.
		/// </summary>
		public PathSource CloneAppendedWith(Element element)
		{
			PathSource clone = CreateClone(this);

			if (element.IsShortcut())
			{
				clone.loadedElements.Clear();

				// A new root needs no ancestors, so the clone stops listening to the shared loadable.
				if (clone.loadable != null)
				{
					clone.loadable.OnComplete -= clone.HandleLoadableComplete;
					clone.loadable.OnReceivedElement -= clone.HandleLoadedElement;
					clone.loadable = null;
				}
			}

			// Appended at the end, so the new element becomes the deepest level, after any
			// ancestors already held.
			clone.loadedElements.Add(element);
			return clone;
		}

		/// <summary>
		/// Drops elements from the end until the last remaining one IsSame as the target. For
		/// example, [A, B, C] with target B removes C and returns [A, B]. If no element matches,
		/// the list ends up empty; an empty list is returned as is.
		/// </summary>
		public PathSource CloneTruncatedUntil(Element targetElement)
		{
			PathSource clone = CreateClone(this);
			Element lastElement;
			int lastIndex;

			if (clone.loadedElements.Count != 0)
			{
				List<Element> elements = clone.loadedElements;
				lastIndex = elements.Count - 1;
				lastElement = elements[lastIndex];
			}
			else
			{
				lastElement = null;
			}
			Element curElement = lastElement;

			// When the list is empty, curElement is null and the count check stops the loop before
			// IsSame is called on it.
			while (clone.loadedElements.Count > 0 && !curElement.IsSame(targetElement))
			{
				// List.Remove deletes the first entry equal to curElement, which is the same
				// object that was just read from the end of the list.
				clone.loadedElements.Remove(curElement);

				if (clone.loadedElements.Count > 0)
				{
					List<Element> elements = clone.loadedElements;
					lastIndex = elements.Count - 1;
					curElement = elements[lastIndex];
				}
			}
			return clone;
		}

		/// <summary>
		/// Matches with each element type's own IsSame, so elements of different types never match
		/// each other.
		/// </summary>
		public bool ContainsLoadedElement(Element targetElement)
		{
			foreach (Element curElement in loadedElements)
			{
				if (curElement.IsSame(targetElement))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the element directly after the first match. For [A, B, C], target B gives C and
		/// true; target C or an absent target gives null and false.
		/// </summary>
		public bool GetNextLoadedElement(Element targetElement, out Element nextElement)
		{
			bool found = false;

			foreach (Element curElement in loadedElements)
			{
				if (found)
				{
					nextElement = curElement;
					return true;
				}

				if (curElement.IsSame(targetElement))
				{
					found = true;
				}
			}

			nextElement = null;
			return false;
		}

		/// <summary>
		/// Only the first element is checked, because a shortcut element can only begin a path: the
		/// clone methods and the loaders place it at the front.
		/// </summary>
		public Element TryGetShortcutElement()
		{
			if (loadedElements.Count > 0 && loadedElements[0].IsShortcut())
			{
				return loadedElements[0];
			}

			return null;
		}

		public void ShowIn(ITreeTraceController controller)
		{
			controller.ShowPathFromSource(this);
		}

		/// <summary>
		/// Always sets a home item, and adds a loading item while the loader runs. Each element
		/// then adds itself: shortcut elements set the CDE root, ErrorElement sets the error slot,
		/// and the others add a folder item in list order.
		/// </summary>
		public PathBuilderElements GetPBElements()
		{
			PathBuilderElementsBuilder builder = new PathBuilderElementsBuilder();
			builder.SetHome(new HomeElement());

			if (loadable != null && loadable.IsLoading)
			{
				builder.SetLoading(new LoadingIndicatorElement());
			}

			foreach (Element loadedElement in loadedElements)
			{
				loadedElement.SendToPBElements(builder);
			}

			return builder.ToElements();
		}

		/// <summary>
		/// Compares identities only, so two sources for the same folder are treated as the same
		/// even if one has loaded more of its path.
		/// </summary>
		public bool IsSame(PathSource other)
		{
			return identity.IsSame(other?.identity);
		}

		/// <summary>
		/// Called once for each element the loader reports. A null element is skipped, but
		/// OnRefresh still fires.
		/// </summary>
		private void HandleLoadedElement(Element element)
		{
			if (element != null)
			{
				// Loaders report the folder first and then its ancestors, so inserting at index 0
				// leaves the list ordered root-first.
				loadedElements.Insert(0, element);
			}

			OnRefresh?.Invoke();
		}

		/// <summary>
		/// Unsubscribes before clearing the field, so this source gets no more events; other
		/// sources sharing the loader detach through their own handlers. Clones made afterward
		/// start with no loader.
		/// </summary>
		private void HandleLoadableComplete()
		{
			loadable.OnComplete -= HandleLoadableComplete;
			loadable.OnReceivedElement -= HandleLoadedElement;
			loadable = null;

			OnRefresh?.Invoke();
		}

		/// <summary>
		/// The list is copied, but the elements and the loader are shared; the constructor
		/// subscribes the clone to the loader and calls Load again if the loader is not running at
		/// that moment.
		/// </summary>
		private static PathSource CreateClone(PathSource pathSource)
		{
			return new PathSource(pathSource.identity, new List<Element>(pathSource.loadedElements), pathSource.loadable);
		}

		/// <summary>
		/// One Asite folder level. It is drawn as the CDE root when it is marked as root or has no
		/// folder id, and as a folder item otherwise.
		/// </summary>
		public class AsiteElement : Element
		{
			public ralveto.CDE.Asite.Id Id { get; }
			private readonly amazon.lib.CDE.Asite.Folder _folder;
			private readonly bool _isRoot;

			public AsiteElement(amazon.lib.CDE.Asite.Folder folderInfo, bool isRoot)
			{
				_folder = folderInfo;
				Id = folderInfo?.id;
				_isRoot = isRoot;
			}

			public override void SendToPBElements(IPBElementsBuilder pbElements)
			{
				if (IsShortcut() || Id == null)
				{
					pbElements.SetCdeRoot(new AsiteRootElement());
					return;
				}
				
				pbElements.AddFolder(new AsiteFolderElement(_folder, _isRoot, false));
			}

			public override bool IsShortcut()
			{
				return _isRoot;
			}

			/// <summary>
			/// Only Id is compared; for two ids the == operator of their type decides, so two root
			/// elements with null ids are equal.
			/// </summary>
			public override bool IsSame(Element other)
			{
				if (other is not AsiteElement asiteElement)
				{
					return false;
				}

				ralveto.CDE.Asite.Id id = asiteElement.Id;
				if (Id == id)
				{
					return true;
				}

				return false;
			}

			/// <summary>
			/// Each subclass passes itself, so the overload of the provider's TryGetId for the
			/// concrete element type is chosen at compile time.
			/// </summary>
			public override T TryGetId<T>(IPathSourceElementIdProvider<T> idProvider)
			{
				return idProvider.TryGetId(this);
			}
		}

		/// <summary>
		/// Loads the Asite root folder tree once, resolves the chain of folders for one folder id,
		/// and emits one AsiteElement per folder in that chain.
		/// </summary>
		public class AsiteLoadable : ILoadable
		{
			public bool IsLoading { get; private set; }

			public event Action OnComplete;

			public event Action<Element> OnReceivedElement;

			private readonly ralveto.CDE.Asite.Id _folderId;

			public AsiteLoadable(ralveto.CDE.Asite.Id folderId)
			{
				_folderId = folderId;
			}

			public void Load()
			{
				LoadPath();
			}

			/// <summary>
			/// async void: Load returns at the first await, and elements and OnComplete arrive
			/// later when the folders arrive.
			/// </summary>
			private async void LoadPath()
			{
				if (_folderId != null)
				{
					// IsLoading is only true while awaiting; with a null id it stays false.
					IsLoading = true;

					(ralveto.Project project, ResultInfo result, amazon.lib.CDE.Asite.AnswerFolders answerFolders) folders
						= await AsiteFolderLoader.Instance.GetRootFolders(false);

					ralveto.Project project = folders.project;
					amazon.lib.CDE.Asite.AnswerFolders answerFolders = folders.answerFolders;

					IsLoading = false;
					
					// If LoadedProject.Instance is no longer the project returned by the load
					// (checked by reference), the folders are not used and an error element is
					// emitted instead.
					if (!ReferenceEquals(LoadedProject.Instance, project) || answerFolders == null)
					{
						DispatchErrorElement();
					}
					else
					{
						AsiteFoldersTreeInfoProvider asiteFoldersTreeInfoProvider = new AsiteFoldersTreeInfoProvider(answerFolders);
						LinkedList<amazon.lib.CDE.Asite.Folder> folderPath = asiteFoldersTreeInfoProvider.GetFolderPath(_folderId);
						// Each folder is prepended by PathSource, so the final list holds the
						// folders in the reverse of folderPath's order.
						foreach (amazon.lib.CDE.Asite.Folder folder in folderPath)
						{
							bool isRoot = asiteFoldersTreeInfoProvider.IsRootFolder(folder);
							OnReceivedElement?.Invoke(new AsiteElement(folder, isRoot));
						}
					}
				}
				else
				{
					DispatchErrorElement();
				}

				// Raised on every path, including the error paths, so subscribers always detach.
				OnComplete?.Invoke();
			}

			private void DispatchErrorElement()
			{
				OnReceivedElement?.Invoke(new ErrorElement());
			}

			/// <summary>
			/// Two loaders match when their folder ids are equal under the id type's == operator.
			/// </summary>
			public bool IsSame(ILoadable other)
			{
				if (other is AsiteLoadable asiteLoadable)
				{
					return _folderId == asiteLoadable._folderId;
				}

				return false;
			}
		}

		/// <summary>
		/// One folder level, built from either an item or a shortcut; Id falls back to the
		/// shortcut's path_id when there is no item.
		/// </summary>
		public class BoxElement : Element
		{
			public string Id
			{
				get
				{
					if (item != null)
					{
						return item.id;
					}

					return shortcut.path_id;
				}
			}

			private ItemShort item;
			private Shortcut shortcut;
			private string parentId;

			public BoxElement(ItemShort item, string parentId)
			{
				this.item = item;
				this.parentId = parentId;
			}

			public BoxElement(Shortcut shortcut, string parentId)
			{
				this.shortcut = shortcut;
				this.parentId = parentId;
			}

			/// <summary>
			/// IsShortcut runs first and may fill the shortcut field from item.id, which
			/// BoxRootElement then receives.
			/// </summary>
			public override void SendToPBElements(IPBElementsBuilder pbElements)
			{
				if (IsShortcut())
				{
					pbElements.SetCdeRoot(new BoxRootElement(shortcut));
					return;
				}

				pbElements.AddFolder(new BoxFolderElement(item, parentId, false));
			}

			public override bool IsSame(Element other)
			{
				if (other is not BoxElement boxElement)
				{
					return false;
				}

				string id = boxElement.Id;
				if (Id == id)
				{
					return true;
				}

				return false;
			}

			/// <summary>
			/// If no shortcut was given, the lookup result for item.id is stored in the shortcut
			/// field through the out parameter, so Id and SendToPBElements can use it afterward.
			/// </summary>
			public override bool IsShortcut()
			{
				return shortcut != null ||
				       BoxHelper.TryGetShortcut(item.id, out shortcut);
			}

			public override T TryGetId<T>(IPathSourceElementIdProvider<T> identifier)
			{
				return identifier.TryGetId(this);
			}
		}

		/// <summary>
		/// Emits the folder and its ancestors, either from a folder object given up front or from
		/// one fetched with BoxFolderLoader. IsLoading is true only while that fetch runs.
		/// </summary>
		public class BoxLoadable : ILoadable
		{
			public bool IsLoading
			{
				get { return loader != null; }
			}

			private BoxFolderLoader loader;

			public event Action OnComplete;

			public event Action<Element> OnReceivedElement;

			private string folderId;
			private amazon.lib.Box.Folder folder;

			public BoxLoadable(string folderId)
			{
				this.folderId = folderId;

				// A null id is replaced with "0", the id that DispatchPathFromLoadedFolder skips
				// when emitting the folder itself.
				if (this.folderId == null)
				{
					this.folderId = "0";
				}
			}

			public BoxLoadable(amazon.lib.Box.Folder folder)
			{
				folderId = folder.id;
				this.folder = folder;
			}

			/// <summary>
			/// With a preloaded folder, all elements and OnComplete are dispatched before Load
			/// returns.
			/// </summary>
			public void Load()
			{
				if (folder == null)
				{
					StartLoader();
				}
				else
				{
					DispatchPathFromLoadedFolder();
				}
			}

			/// <summary>
			/// Emits the folder (unless its id is "0") and then its path_collection ancestors from
			/// nearest to farthest, stopping after the first one that resolves to a shortcut. If
			/// the folder itself resolves to a shortcut, no ancestors are emitted.
			/// </summary>
			private void DispatchPathFromLoadedFolder()
			{
				Shortcut shortcut = null;

				if (folder.id != "0")
				{
					BoxHelper.TryGetShortcut(folder.id, out shortcut);
					OnReceivedElement?.Invoke(new BoxElement(folder, folder.parent?.id));
				}

				if (shortcut == null && folder.path_collection != null && folder.path_collection.entries.Count > 0)
				{
					// Entry 0 is never emitted; it only supplies the parent id for entry 1. With
					// entries [e0, e1, e2] and folder F, the order is F, e2, e1, and the resulting
					// list is [e1, e2, F].
					for (int i = folder.path_collection.entries.Count - 1; i > 0; i--)
					{
						ItemShort lowerItem = folder.path_collection.entries[i - 1];
						ItemShort curItem = folder.path_collection.entries[i];

						BoxHelper.TryGetShortcut(curItem.id, out shortcut);
						OnReceivedElement?.Invoke(new BoxElement(curItem, lowerItem.id));

						if (shortcut != null)
						{
							break;
						}
					}
				}

				OnComplete?.Invoke();
			}

			private void StartLoader()
			{
				loader = new BoxFolderLoader(folderId);
				loader.OnError += Loader_OnError;
				loader.OnSuccess += Loader_OnSuccess;
				loader.Load();
			}

			private void RemoveLoader()
			{
				loader.OnError -= Loader_OnError;
				loader.OnSuccess -= Loader_OnSuccess;
				loader.Dispose();
				loader = null;
			}

			/// <summary>
			/// The loader is removed before dispatching, so IsLoading is already false when
			/// subscribers rebuild the path.
			/// </summary>
			private void Loader_OnSuccess(amazon.lib.Box.Folder folder, bool isOffline)
			{
				this.folder = folder;

				RemoveLoader();

				DispatchPathFromLoadedFolder();
			}

			/// <summary>
			/// On failure the path gets a single error element, and OnComplete still fires.
			/// </summary>
			private void Loader_OnError(ResultInfo result)
			{
				RemoveLoader();

				OnReceivedElement?.Invoke(new ErrorElement());

				OnComplete?.Invoke();
			}

			/// <summary>
			/// Matches on folderId, so a loader created with a null id equals one created for "0".
			/// </summary>
			public bool IsSame(ILoadable other)
			{
				if (other is not BoxLoadable boxLoadable)
				{
					return false;
				}

				return folderId == boxLoadable.folderId;
			}
		}

		/// <summary>
		/// One folder level. An element built with a null folder and marked as a shortcut is drawn
		/// as the CDE root and has a null Id.
		/// </summary>
		public class ForgeElement : Element
		{
			private FolderInfo folder;
			private bool isShortcut;

			public string Id { get; }

			public ForgeElement(FolderInfo folder, bool isShortcut)
			{
				this.folder = folder;
				Id = folder?.id;
				this.isShortcut = isShortcut;
			}

			public override bool IsSame(Element other)
			{
				if (other is not ForgeElement forgeElement)
				{
					return false;
				}

				return Id == forgeElement.Id;
			}

			public override bool IsShortcut()
			{
				return isShortcut;
			}

			public override void SendToPBElements(IPBElementsBuilder pbElements)
			{
				if (IsShortcut())
				{
					pbElements.SetCdeRoot(new ForgeRootElement());
				}
				else
				{
					pbElements.AddFolder(new ForgeFolderElement(folder, false));
				}
			}

			public override T TryGetId<T>(IPathSourceElementIdProvider<T> identifier)
			{
				return identifier.TryGetId(this);
			}
		}

		/// <summary>
		/// Runs in sequence: load the top-level folders, then the folder if only its id is known,
		/// emit it, then use the path loader to emit its ancestors, and finally emit a root
		/// shortcut element on success.
		/// </summary>
		public class ForgeLoadable : ILoadable
		{
			private ForgeTopFoldersLoader topFoldersLoader;
			private ForgeFolderInfoLoader folderLoader;
			private ForgePathLoader pathLoader;

			private List<FolderInfo> topFolders;

			private string folderId;
			private FolderInfo folder;

			public ForgeLoadable(string folderId)
			{
				this.folderId = folderId;
			}

			public ForgeLoadable(FolderInfo folder)
			{
				this.folder = folder;
				folderId = folder?.id;
			}

			private void DispatchErrorElement()
			{
				OnReceivedElement?.Invoke(new ErrorElement());
			}

			private void DispatchShortcutElement()
			{
				OnReceivedElement?.Invoke(new ForgeElement(null, true));
			}

			/// <summary>
			/// A folder with no parent id, or one listed among the top folders, counts as a
			/// shortcut.
			/// </summary>
			private bool CheckIsShortcut(FolderInfo folder)
			{
				if (string.IsNullOrEmpty(folder.parent_folder_id))
				{
					return true;
				}

				return topFolders != null && topFolders.Exists(x => folder.id == x.id);
			}

			private void StartTopFoldersLoader()
			{
				topFoldersLoader = new ForgeTopFoldersLoader();
				topFoldersLoader.Load(HandleTopFoldersLoaded);
			}

			/// <summary>
			/// A null result keeps any earlier list, or else uses an empty one, so CheckIsShortcut
			/// later falls back to the parent id alone.
			/// </summary>
			private void HandleTopFoldersLoaded(List<FolderInfo> folders)
			{
				topFoldersLoader = null;

				if (folders != null)
				{
					topFolders = folders;
				}
				else if (topFolders == null)
				{
					topFolders = new List<FolderInfo>();
				}

				if (folder == null)
				{
					StartFolderLoader();
				}
				else
				{
					OnReceivedElement?.Invoke(new ForgeElement(folder, CheckIsShortcut(folder)));
					StartPathLoader();
				}
			}

			private void StartFolderLoader()
			{
				folderLoader = new ForgeFolderInfoLoader(folderId);
				folderLoader.OnError += FolderLoader_OnError;
				folderLoader.OnSuccess += FolderLoader_OnSuccess;
				folderLoader.Load();
			}

			private void FolderLoader_OnSuccess(FolderInfo folder, bool isOffline)
			{
				this.folder = folder;
				RemoveFolderLoader();

				OnReceivedElement?.Invoke(new ForgeElement(folder, CheckIsShortcut(folder)));
				StartPathLoader();
			}

			private void FolderLoader_OnError(ResultInfo result)
			{
				RemoveFolderLoader();

				DispatchErrorElement();
			}

			private void RemoveFolderLoader()
			{
				folderLoader.OnError -= FolderLoader_OnError;
				folderLoader.OnSuccess -= FolderLoader_OnSuccess;
				folderLoader.Dispose();
				folderLoader = null;
			}

			/// <summary>
			/// The path loader receives the top folders together with the folder whose ancestors it
			/// loads.
			/// </summary>
			private void StartPathLoader()
			{
				pathLoader = new ForgePathLoader(folder, topFolders);
				pathLoader.OnError += PathLoader_OnError;
				pathLoader.OnSuccess += PathLoader_OnSuccess;
				pathLoader.OnRefreshWithData += PathLoader_OnRefreshWithData;
				pathLoader.StartLoading();
			}

			private void PathLoader_OnError()
			{
				RemovePathLoader();

				DispatchErrorElement();

				OnComplete?.Invoke();
			}

			/// <summary>
			/// The shortcut element is prepended last, so it becomes the root of the list.
			/// </summary>
			private void PathLoader_OnSuccess()
			{
				RemovePathLoader();

				DispatchShortcutElement();

				OnComplete?.Invoke();
			}

			private void PathLoader_OnRefreshWithData(FolderInfo loadedFolder)
			{
				OnReceivedElement?.Invoke(new ForgeElement(loadedFolder, CheckIsShortcut(folder)));
			}

			private void RemovePathLoader()
			{
				pathLoader.OnError -= PathLoader_OnError;
				pathLoader.OnSuccess -= PathLoader_OnSuccess;
				pathLoader.OnRefreshWithData -= PathLoader_OnRefreshWithData;
				pathLoader.Clear();
				pathLoader = null;
			}

			/// <summary>
			/// True while any of the three loaders is running.
			/// </summary>
			public bool IsLoading
			{
				get { return folderLoader != null || pathLoader != null || topFoldersLoader != null; }
			}

			public event Action OnComplete;

			public event Action<Element> OnReceivedElement;

			public bool IsSame(ILoadable other)
			{
				if (other is not ForgeLoadable forgeLoadable)
				{
					return false;
				}

				return folderId == forgeLoadable.folderId;
			}

			/// <summary>
			/// Always begins with the top-folders load, even when the folder was given up front.
			/// </summary>
			public void Load()
			{
				StartTopFoldersLoader();
			}
		}

		/// <summary>
		/// One level of a path. Each subtype decides how it is drawn, whether it is a root
		/// (shortcut), and what counts as the same level.
		/// </summary>
		public abstract class Element
		{
			public abstract void SendToPBElements(IPBElementsBuilder pbElements);
			public abstract bool IsShortcut();
			public abstract bool IsSame(Element other);
			public abstract T TryGetId<T>(IPathSourceElementIdProvider<T> idProvider);
		}

		/// <summary>
		/// Placeholder emitted when a load fails; it is drawn in the builder's error slot and never
		/// counts as a shortcut.
		/// </summary>
		public class ErrorElement : Element
		{
			public override void SendToPBElements(IPBElementsBuilder pbElements)
			{
				pbElements.SetError(new ErrorLoadingIndicatorElement());
			}

			/// <summary>
			/// Any two error elements match, whatever failure produced them.
			/// </summary>
			public override bool IsSame(Element other)
			{
				return other is ErrorElement;
			}

			public override bool IsShortcut()
			{
				return false;
			}

			public override T TryGetId<T>(IPathSourceElementIdProvider<T> idProvider)
			{
				return idProvider.TryGetId(this);
			}
		}

		/// <summary>
		/// One folder level. An element built from an id alone has no folder, so it always counts
		/// as a shortcut and is drawn as the CDE root.
		/// </summary>
		public class ProcoreElement : Element
		{
			public long? Id { get; }

			private amazon.lib.Procore.Folder folder;

			public ProcoreElement(long? id)
			{
				Id = id;
			}

			public ProcoreElement(amazon.lib.Procore.Folder folder)
			{
				this.folder = folder;
				Id = folder.id;
			}

			public override void SendToPBElements(IPBElementsBuilder pbElements)
			{
				if (IsShortcut())
				{
					pbElements.SetCdeRoot(new ProcoreRootElement());
					return;
				}

				pbElements.AddFolder(new ProcoreFolderElement(folder, false));
			}

			public override bool IsSame(Element other)
			{
				if (!(other is ProcoreElement element))
				{
					return false;
				}

				// Any two shortcut elements match, whatever their ids, so every root form counts
				// as the same level.
				if (IsShortcut() && element.IsShortcut())
				{
					return true;
				}

				return Id == element.Id;
			}

			/// <summary>
			/// A missing folder, a missing parent id, or a parent equal to ProjectRootFolderId
			/// makes the element a shortcut.
			/// </summary>
			public override bool IsShortcut()
			{
				if (folder == null || !folder.parent_id.HasValue || folder.parent_id == amazon.lib.Procore.ProjectRootFolderId)
				{
					return true;
				}

				return false;
			}

			/// <summary>
			/// Prints "id name" when the folder is known, otherwise only the id.
			/// </summary>
			public override string ToString()
			{
				if (folder != null)
				{
					return folder.id + " " + folder.name;
				}

				return Id.ToString();
			}

			public override T TryGetId<T>(IPathSourceElementIdProvider<T> identifier)
			{
				return identifier.TryGetId(this);
			}
		}

		/// <summary>
		/// Emits the folder (fetching it first if only the id is given) and then the ancestors
		/// reported by ProcorePathLoader. Unlike the Forge and SharePoint loaders, success adds no
		/// extra root element.
		/// </summary>
		public class ProcoreLoadable : ILoadable
		{
			private ProcoreFolderLoader folderLoader;
			private ProcorePathLoader pathLoader;

			private long? folderId;
			private amazon.lib.Procore.Folder folder;

			public bool IsLoading
			{
				get { return folderLoader != null || pathLoader != null; }
			}

			public ProcoreLoadable(long? folderId)
			{
				this.folderId = folderId;
			}

			public ProcoreLoadable(amazon.lib.Procore.Folder folder)
			{
				folderId = folder.id;
				this.folder = folder;
			}

			public event Action OnComplete;

			public event Action<Element> OnReceivedElement;

			/// <summary>
			/// With a preloaded folder, the folder element is emitted before the path loader
			/// starts.
			/// </summary>
			public void Load()
			{
				if (folder == null)
				{
					StartFolderLoader();
				}
				else
				{
					OnReceivedElement?.Invoke(new ProcoreElement(folder));
					StartPathLoader();
				}
			}

			private void StartFolderLoader()
			{
				folderLoader = new ProcoreFolderLoader(folderId);
				folderLoader.OnError += FolderLoader_OnError;
				folderLoader.OnSuccess += FolderLoader_OnSuccess;
				folderLoader.Load();
			}

			private void FolderLoader_OnSuccess(amazon.lib.Procore.Folder folder, bool isOffline)
			{
				this.folder = folder;
				RemoveFolderLoader();
				OnReceivedElement?.Invoke(new ProcoreElement(folder));
				StartPathLoader();
			}

			private void FolderLoader_OnError(ResultInfo result)
			{
				RemoveFolderLoader();

				DispatchErrorElement();
			}

			private void RemoveFolderLoader()
			{
				folderLoader.OnError -= FolderLoader_OnError;
				folderLoader.OnSuccess -= FolderLoader_OnSuccess;
				folderLoader.Dispose();
				folderLoader = null;
			}

			private void StartPathLoader()
			{
				pathLoader = new ProcorePathLoader(folder);
				pathLoader.OnError += PathLoader_OnError;
				pathLoader.OnSuccess += PathLoader_OnSuccess;
				pathLoader.OnRefreshWithData += PathLoader_OnRefreshWithData;
				pathLoader.StartLoading();
			}

			private void PathLoader_OnRefreshWithData(amazon.lib.Procore.Folder loadedFolder)
			{
				OnReceivedElement?.Invoke(new ProcoreElement(loadedFolder));
			}

			private void PathLoader_OnSuccess()
			{
				RemovePathLoader();

				OnComplete?.Invoke();
			}

			private void PathLoader_OnError()
			{
				RemovePathLoader();

				DispatchErrorElement();

				OnComplete?.Invoke();
			}

			private void RemovePathLoader()
			{
				pathLoader.OnError -= PathLoader_OnError;
				pathLoader.OnSuccess -= PathLoader_OnSuccess;
				pathLoader.OnRefreshWithData -= PathLoader_OnRefreshWithData;
				pathLoader.Clear();
				pathLoader = null;
			}

			private void DispatchErrorElement()
			{
				OnReceivedElement?.Invoke(new ErrorElement());
			}

			public bool IsSame(ILoadable other)
			{
				if (other is ProcoreLoadable procoreLoadable)
				{
					return folderId == procoreLoadable.folderId;
				}

				return false;
			}
		}

		/// <summary>
		/// One folder level. Elements built with a null folder carry a null Id, so any two such
		/// shortcut elements match in IsSame.
		/// </summary>
		public class SharepointElement : Element
		{
			public string Id
			{
				get { return folder?.id; }
			}

			private SPFolder folder;
			private bool isShortcut;

			public SharepointElement(SPFolder folder, bool isShortcut)
			{
				this.folder = folder;
				this.isShortcut = isShortcut;
			}

			public override void SendToPBElements(IPBElementsBuilder pbElements)
			{
				if (IsShortcut())
				{
					pbElements.SetCdeRoot(new SharepointRootElement());
					return;
				}

				pbElements.AddFolder(new SharepointFolderElement(folder, false));
			}

			public override bool IsSame(Element other)
			{
				if (other is not SharepointElement sharepointElement)
				{
					return false;
				}

				string id = sharepointElement.Id;
				if (Id == id)
				{
					return true;
				}

				return false;
			}

			public override bool IsShortcut()
			{
				return isShortcut;
			}

			public override T TryGetId<T>(IPathSourceElementIdProvider<T> identifier)
			{
				return identifier.TryGetId(this);
			}
		}

		/// <summary>
		/// Emits the folder as a plain folder, then its ancestors from the path loader, then a root
		/// shortcut element on success; the folder and its ancestors are never marked as shortcuts.
		/// </summary>
		public class SharepointLoadable : ILoadable
		{
			private SharepointFolderLoader folderLoader;
			private SharepointPathLoader pathLoader;

			private string folderId;
			private SPFolder folder;

			public bool IsLoading
			{
				get { return folderLoader != null || pathLoader != null; }
			}

			public SharepointLoadable(string folderId)
			{
				this.folderId = folderId;
			}

			public SharepointLoadable(SPFolder folder)
			{
				folderId = folder.id;
				this.folder = folder;
			}

			public event Action OnComplete;

			public event Action<Element> OnReceivedElement;

			/// <summary>
			/// As in the other loaders, the folder element comes before its ancestors, so
			/// prepending puts it last.
			/// </summary>
			public void Load()
			{
				if (folder == null)
				{
					StartFolderLoader();
				}
				else
				{
					OnReceivedElement?.Invoke(new SharepointElement(folder, false));

					StartPathLoader();
				}
			}

			private void StartFolderLoader()
			{
				folderLoader = new SharepointFolderLoader(folderId);
				folderLoader.OnError += FolderLoader_OnError;
				folderLoader.OnSuccess += FolderLoader_OnSuccess;
				folderLoader.Load();
			}

			private void RemoveFolderLoader()
			{
				folderLoader.OnError -= FolderLoader_OnError;
				folderLoader.OnSuccess -= FolderLoader_OnSuccess;
				folderLoader.Dispose();
				folderLoader = null;
			}

			private void FolderLoader_OnSuccess(SPFolder folder, bool isOffline)
			{
				this.folder = folder;
				RemoveFolderLoader();

				OnReceivedElement?.Invoke(new SharepointElement(folder, false));
				StartPathLoader();
			}

			private void FolderLoader_OnError(ResultInfo result)
			{
				RemoveFolderLoader();

				DispatchErrorElement();

				OnComplete?.Invoke();
			}

			private void StartPathLoader()
			{
				pathLoader = new SharepointPathLoader(folder);
				pathLoader.OnError += PathLoader_OnError;
				pathLoader.OnSuccess += PathLoader_OnSuccess;
				pathLoader.OnRefreshWithData += PathLoader_OnRefreshWithData;
				pathLoader.StartLoading();
			}

			private void PathLoader_OnRefreshWithData(SPFolder loadedFolder)
			{
				OnReceivedElement?.Invoke(new SharepointElement(loadedFolder, false));
			}

			/// <summary>
			/// The shortcut element is dispatched last, so it ends up first in the list as the
			/// root.
			/// </summary>
			private void PathLoader_OnSuccess()
			{
				RemovePathLoader();

				DispatchShortcutElement();

				OnComplete?.Invoke();
			}

			private void PathLoader_OnError()
			{
				RemovePathLoader();

				DispatchErrorElement();

				OnComplete?.Invoke();
			}

			private void RemovePathLoader()
			{
				pathLoader.OnError -= PathLoader_OnError;
				pathLoader.OnSuccess -= PathLoader_OnSuccess;
				pathLoader.OnRefreshWithData -= PathLoader_OnRefreshWithData;
				pathLoader.Clear();
				pathLoader = null;
			}

			private void DispatchErrorElement()
			{
				OnReceivedElement?.Invoke(new ErrorElement());
			}

			private void DispatchShortcutElement()
			{
				OnReceivedElement?.Invoke(new SharepointElement(null, true));
			}

			public bool IsSame(ILoadable other)
			{
				if (other is not SharepointLoadable sharepointLoadable)
				{
					return false;
				}

				return folderId == sharepointLoadable.folderId;
			}
		}

		/// <summary>
		/// Contract shared by PathSource and the loaders: OnReceivedElement fires for each element,
		/// from the deepest level outward, and OnComplete fires after the last one. IsSame compares
		/// what is being loaded.
		/// </summary>
		public interface ILoadable
		{
			event Action OnComplete;

			event Action<Element> OnReceivedElement;

			bool IsLoading { get; }

			void Load();

			bool IsSame(ILoadable other);
		}

		/// <summary>
		/// The folder object is passed to the loader, so its path is emitted during construction
		/// without a fetch.
		/// </summary>
		public static PathSource CreateForBox(amazon.lib.Box.Folder boxFolder)
		{
			return new PathSource(new BoxItemId(boxFolder.id), new List<Element>(), new BoxLoadable(boxFolder));
		}

		public static PathSource CreateForBox(string boxFolderId)
		{
			return new PathSource(new BoxItemId(boxFolderId), new List<Element>(), new BoxLoadable(boxFolderId));
		}

		/// <summary>
		/// Preset root-only path, with no loader; the element's parent id is "0".
		/// </summary>
		public static PathSource CreateForBoxShortcut(Shortcut boxShortcut)
		{
			return new PathSource(new BoxItemId(boxShortcut.path_id), new List<Element>()
				{
					new BoxElement(boxShortcut, "0")
				},
				null);
		}

		/// <summary>
		/// Preset two-level path: the root shortcut followed by the library's root folder. Nothing
		/// is loaded.
		/// </summary>
		public static PathSource CreateForSharepoint(SPLibrary spLibrary)
		{
			return new PathSource(new SharepointItemId(spLibrary.RootFolder.id),
				new List<Element>
				{
					new SharepointElement(null, true),
					new SharepointElement(spLibrary.RootFolder, false)
				},
				null);
		}

		public static PathSource CreateForSharepoint(SPFolder spFolder)
		{
			return new PathSource(new SharepointItemId(spFolder.id), new List<Element>(),
				new SharepointLoadable(spFolder));
		}

		public static PathSource CreateForSharepoint(string spFolderId)
		{
			return new PathSource(new SharepointItemId(spFolderId), new List<Element>(),
				new SharepointLoadable(spFolderId));
		}

		/// <summary>
		/// Root-only path with a null identity id, so it matches other sources whose identity id is
		/// null.
		/// </summary>
		public static PathSource CreateForSharepointShortcut()
		{
			return new PathSource(new SharepointItemId(null), new List<Element>() { new SharepointElement(null, true) },
				null);
		}

		public static PathSource CreateForAsiteShortcut()
		{
			return new PathSource(new AsiteItemId(null), new List<Element>() { new AsiteElement(null, true) }, null);
		}

		/// <summary>
		/// The identity reads answerFolders.Folder.id directly, while the loader receives the id
		/// through a null-conditional access.
		/// </summary>
		public static PathSource CreateForAsite(amazon.lib.CDE.Asite.AnswerFolders answerFolders)
		{
			return new PathSource(new AsiteItemId(answerFolders.Folder.id), new List<Element>(),
				new AsiteLoadable(answerFolders.Folder?.id));
		}

		public static PathSource CreateForAsite(amazon.lib.CDE.Asite.Folder folder)
		{
			return new PathSource(new AsiteItemId(folder.id), new List<Element>(), new AsiteLoadable(folder.id));
		}

		public static PathSource CreateForAsite(ralveto.CDE.Asite.Id folderId)
		{
			return new PathSource(new AsiteItemId(folderId), new List<Element>(), new AsiteLoadable(folderId));
		}

		public static PathSource CreateForProcore(amazon.lib.Procore.Folder procoreFolder)
		{
			return new PathSource(new ProcoreItemId(procoreFolder.id), new List<Element>(),
				new ProcoreLoadable(procoreFolder));
		}

		public static PathSource CreateForProcore(long? procoreFolderId)
		{
			return new PathSource(new ProcoreItemId(procoreFolderId), new List<Element>(),
				new ProcoreLoadable(procoreFolderId));
		}

		/// <summary>
		/// Root path made of a single id-only ProcoreElement, which counts as a shortcut because it
		/// has no folder.
		/// </summary>
		public static PathSource CreateForProcoreShortcut()
		{
			return new PathSource(new ProcoreItemId(amazon.lib.Procore.ProjectRootFolderId),
				new List<Element>() { new ProcoreElement(amazon.lib.Procore.ProjectRootFolderId) }, null);
		}

		/// <summary>
		/// Root-only path with a null identity id; nothing is loaded.
		/// </summary>
		public static PathSource CreateForForgeShortcut()
		{
			return new PathSource(new ForgeItemId(null), new List<Element>() { new ForgeElement(null, true) }, null);
		}

		/// <summary>
		/// The folder is passed to the loader so the folder fetch is skipped, but the top-folders
		/// load still runs first.
		/// </summary>
		public static PathSource CreateForForge(FolderInfo forgeFolder)
		{
			return new PathSource(new ForgeItemId(forgeFolder.id), new List<Element>(),
				new ForgeLoadable(forgeFolder));
		}

		public static PathSource CreateForForge(string forgeFolderId)
		{
			return new PathSource(new ForgeItemId(forgeFolderId), new List<Element>(),
				new ForgeLoadable(forgeFolderId));
		}
	}
}
