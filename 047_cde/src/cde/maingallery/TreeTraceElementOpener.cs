/*
 * Opens the gallery location for whichever trail element the user picks, once per element type.
 * Each Open builds provider-specific open data from three things: the target, the trail of loaded
 * path elements, and the item to preselect. It then passes that data to the shared platform
 * singleton, which shows the main gallery or the home folder. The path source provider and the
 * selected item must be set beforehand through the setters, because every trail and every
 * preselected id is derived from them.
 */
using aux;
using cde.homefolder;
using cde.treetrace;
using UnityEngine;

namespace cde.maingallery
{
    public class TreeTraceElementOpener : ITreeTraceElementOpener, IPathSourceProviderChangeHandler
    {
        /// <summary>
        /// Set through SetPathSourceProvider. Its own path source is the fallback when there is no
        /// selected item or the item yields none.
        /// </summary>
        IPathSourceProvider psProvider;
        /// <summary>
        /// The item currently selected in the gallery. Its path source takes precedence, and its id
        /// is the default item to preselect after navigating.
        /// </summary>
        IMainGalleryItemModel selectedItem;

        /// <summary>
        /// These id resolvers are passed to TryGetId to turn a trail element into a home-folder id
        /// or a gallery item id.
        /// </summary>
        private HomeFolderPSElementIdProvider homeFolderIdProvider = new HomeFolderPSElementIdProvider();
        private MainGalleryPSElementIdProvider mainGalleryIdProvider = new MainGalleryPSElementIdProvider();

        public void SetPathSourceProvider(IPathSourceProvider psProvider)
        {
            this.psProvider = psProvider;
        }

        public void SetSelectedItem(IMainGalleryItemModel item)
        {
            selectedItem = item;
        }

        /// <summary>
        /// For a root shortcut, a trail element holding only the shortcut is used to find the item
        /// to preselect. The shortcut opens without a path source.
        /// </summary>
        public void Open(BoxRootElement element)
        {
            PathSource.BoxElement shortcutOnly = new PathSource.BoxElement(element.OptionalShortcut, "0");
            IMainGalleryItemId mainGalleryItemId = GetGalleryItemToSelect(shortcutOnly) as IMainGalleryItemId;
            BoxOpenData openData = BoxOpenData.GetForShortcut(element.OptionalShortcut, mainGalleryItemId);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }

        /// <summary>
        /// For a folder, the current trail is extended or cut back so that it ends at the folder.
        /// The folder then opens with that trail and the item to preselect.
        /// </summary>
        public void Open(BoxFolderElement element)
        {
            IMainGalleryItemId mainGalleryItemId = null;
            PathSource pathSource = GetPathSource();
            // With no path source, a warning is logged and the folder opens with a null trail and
            // no item to preselect.
            if (pathSource == null)
            {
                Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", element.FolderItem.name);
            }
            else
            {
                PathSource.BoxElement newElement = new PathSource.BoxElement(element.FolderItem, element.ParentId);

                // GetGalleryItemToSelect reads the path source again itself, so it sees the
                // current trail rather than the reassigned local one.
                mainGalleryItemId = GetGalleryItemToSelect(newElement) as IMainGalleryItemId;
                // Example: with a trail Root > A > B, opening A finds it already loaded, so the
                // trail is truncated to end at A. Opening a new child C of B is not in the trail,
                // so C is appended.
                if (pathSource.ContainsLoadedElement(newElement))
                {
                    pathSource = pathSource.CloneTruncatedUntil(newElement);
                }
                else
                {
                    pathSource = pathSource.CloneAppendedWith(newElement);
                }
            }
            BoxOpenData openData = BoxOpenData.GetForFolder(element.FolderItem, mainGalleryItemId, pathSource);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }

        public void Open(HomeElement homeElement)
        {
            // The id comes from the trail's shortcut element, and is null when there is no trail
            // or no shortcut.
            IHomeFolderItemId homeFolderItemId = GetHomeItemToSelect();
            HomeOpenData openData = new HomeOpenData(homeFolderItemId);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowHomeFolder(openData);
        }

        public void Open(AsiteRootElement element)
        {
            // The element carries no folder and is flagged as root. It is only used to look up the
            // next loaded element in the trail, and the shortcut opens without a path source.
            PathSource.AsiteElement newElement = new PathSource.AsiteElement(null, true);
            AsiteOpenData openData = AsiteOpenData.GetForShortcut(GetGalleryItemToSelect(newElement));
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }
        /// <summary>
        /// Follows the same trail handling as the Box folder overload, using the Asite folder and
        /// its root flag.
        /// </summary>
        public void Open(AsiteFolderElement element)
        {
            IMainGalleryItemId mainGalleryItemId = null;
            PathSource pathSource = GetPathSource();
            if (pathSource == null)
            {
                Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", element.Folder.name);
            }
            else
            {
                PathSource.AsiteElement newElement = new PathSource.AsiteElement(element.Folder, element.IsRoot);

                mainGalleryItemId = GetGalleryItemToSelect(newElement) as IMainGalleryItemId;
                if (pathSource.ContainsLoadedElement(newElement))
                {
                    pathSource = pathSource.CloneTruncatedUntil(newElement);
                }
                else
                {
                    pathSource = pathSource.CloneAppendedWith(newElement);
                }
            }
            AsiteOpenData openData = AsiteOpenData.GetForFolder(element.Folder, mainGalleryItemId, pathSource);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }

        public void Open(ProcoreRootElement element)
        {
            // The root element is built from the project root folder id constant. It serves only
            // to look up the item to preselect.
            PathSource.ProcoreElement newElement = new PathSource.ProcoreElement(amazon.lib.Procore.ProjectRootFolderId);
            ProcoreOpenData openData = ProcoreOpenData.GetForShortcut(GetGalleryItemToSelect(newElement));
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }

        public void Open(ProcoreFolderElement element)
        {
            IMainGalleryItemId mainGalleryItemId = null;
            PathSource pathSource = GetPathSource();
            if (pathSource == null)
            {
                Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", element.Folder.name);
            }
            else
            {
                PathSource.ProcoreElement newElement = new PathSource.ProcoreElement(element.Folder);

                mainGalleryItemId = GetGalleryItemToSelect(newElement) as IMainGalleryItemId;
                if (pathSource.ContainsLoadedElement(newElement))
                {
                    pathSource = pathSource.CloneTruncatedUntil(newElement);
                }
                else
                {
                    pathSource = pathSource.CloneAppendedWith(newElement);
                }
            }
            ProcoreOpenData openData = ProcoreOpenData.GetForFolder(element.Folder, mainGalleryItemId, pathSource);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }

        public void Open(ForgeRootElement forgeRootElement)
        {
            // The element has no folder and is marked as a shortcut, so it is used only for the
            // preselection lookup.
            PathSource.ForgeElement newElement = new PathSource.ForgeElement(null, isShortcut: true);
            ForgeOpenData openData = ForgeOpenData.GetForShortcut(GetGalleryItemToSelect(newElement));
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }

        public void Open(ForgeFolderElement element)
        {
            IMainGalleryItemId mainGalleryItemId = null;
            PathSource pathSource = GetPathSource();
            if (pathSource == null)
            {
                Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", ForgeHelper.GetName(element.Folder));
            }
            else
            {
                PathSource.ForgeElement newElement = new PathSource.ForgeElement(element.Folder, isShortcut: false);
                mainGalleryItemId = GetGalleryItemToSelect(newElement) as IMainGalleryItemId;
                if (pathSource.ContainsLoadedElement(newElement))
                {
                    pathSource = pathSource.CloneTruncatedUntil(newElement);
                }
                else
                {
                    pathSource = pathSource.CloneAppendedWith(newElement);
                }
            }
            ForgeOpenData openData = ForgeOpenData.GetForFolder(element.Folder, mainGalleryItemId, pathSource);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }

        public void Open(SharepointRootElement element)
        {
            PathSource.SharepointElement newElement = new PathSource.SharepointElement(null, isShortcut: true);
            SharepointOpenData openData = SharepointOpenData.GetForShortcut(GetGalleryItemToSelect(newElement));
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }
        public void Open(SharepointFolderElement element)
        {
            IMainGalleryItemId mainGalleryItemId = null;
            PathSource pathSource = GetPathSource();
            if (pathSource == null)
            {
                Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", element.Title);
            }
            else
            {
                PathSource.SharepointElement newElement = new PathSource.SharepointElement(element.FolderItem, false);

                mainGalleryItemId = GetGalleryItemToSelect(newElement) as IMainGalleryItemId;
                if (pathSource.ContainsLoadedElement(newElement))
                {
                    pathSource = pathSource.CloneTruncatedUntil(newElement);
                }
                else
                {
                    pathSource = pathSource.CloneAppendedWith(newElement);
                }
            }
            SharepointOpenData openData = SharepointOpenData.GetForFolder(element.FolderItem, mainGalleryItemId, pathSource);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }

        public void Open(SharepointLibraryElement element)
        {
            IMainGalleryItemId mainGalleryItemId = null;
            PathSource pathSource = GetPathSource();
            if (pathSource == null)
            {
                Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", element.Title);
            }
            else
            {
                // A library appears in the trail as its root folder element, while the open data
                // still targets the library itself.
                PathSource.SharepointElement newElement = new PathSource.SharepointElement(element.Library.RootFolder, false);

                mainGalleryItemId = GetGalleryItemToSelect(newElement) as IMainGalleryItemId;
                if (pathSource.ContainsLoadedElement(newElement))
                {
                    pathSource = pathSource.CloneTruncatedUntil(newElement);
                }
                else
                {
                    pathSource = pathSource.CloneAppendedWith(newElement);
                }
            }
            SharepointOpenData openData = SharepointOpenData.GetForLibrary(element.Library, mainGalleryItemId, pathSource);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }

        private PathSource GetPathSource()
        {
            // Uses the selected item's path source first, then the provider's own path source. The
            // result is null when neither gives one.
            return selectedItem?.GetPathSource(psProvider) ?? psProvider?.GetOwnPathSource();
        }

        /// <summary>
        /// Example: with a trail Root &gt; A &gt; B and A as the target, the next loaded element is
        /// B. B is resolved through the gallery id provider, so after moving up to A, B is the item
        /// to select. When there is no next loaded element, the selected item's id is used instead,
        /// or null with no selection.
        /// </summary>
        private IMainGalleryItemId GetGalleryItemToSelect(PathSource.Element targetElement)
        {
            // GetPathSource can return null, in which case no next element is loaded.
            PathSource ps = GetPathSource();
            PathSource.Element nextLoadedElement = null;
            bool loadedNext = ps != null && ps.GetNextLoadedElement(targetElement, out nextLoadedElement);
            if (loadedNext)
            {
                return nextLoadedElement.TryGetId<IMainGalleryItemId>(mainGalleryIdProvider);
            }
            return selectedItem?.GetId().nn;
        }

        /// <summary>
        /// The result is null when there is no path source or the trail has no shortcut element.
        /// </summary>
        IHomeFolderItemId GetHomeItemToSelect()
        {
            var e = GetPathSource()?.TryGetShortcutElement();
            return e?.TryGetId<IHomeFolderItemId>(homeFolderIdProvider);
        }
    }
}
