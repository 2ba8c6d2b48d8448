/*
 * Renders the common info header: an icon, a caption and a localized sheet count. RefreshAsMulti
 * picks the icon from a State and writes the item count. RefreshAsFolder writes the folder name
 * and picks the icon from the sheet count. Both end in RefreshSheetsCount.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2.infoPanel
{
    public class CommonView : MonoBehaviour
    {
        [SerializeField]
        private Image icon;

        [SerializeField]
        private Text selectedCaption;

        [SerializeField]
        private Text sheetsCaption;

        [SerializeField]
        private Sprite foldersSprite;

        [SerializeField]
        private Sprite emptyFolderSprite;

        [SerializeField]
        private Sprite emptyFoldersAndFilesSprite;

        [SerializeField]
        private Sprite foldersAndFilesSprite;
        
        public void RefreshAsMulti(State state, int selectedCount, int sheetsCount)
        {
            // The discard arm reuses the mixed empty sprite, so an unlisted State value still sets
            // an icon.
            icon.sprite = state switch
            {
                State.OnlyFolders => foldersSprite,
                State.OnlyEmptyFolders => emptyFolderSprite,
                State.FoldersAndFiles => foldersAndFilesSprite,
                State.EmptyFoldersAndFiles => emptyFoldersAndFilesSprite,
                _ => emptyFoldersAndFilesSprite
            };
            
            selectedCaption.text = StringExtensions.LocalizeString("DocumentsGallery.Info.NItemsSelected").FormatString(selectedCount);

            RefreshSheetsCount(sheetsCount);
        }

        public void RefreshAsFolder(string folderName, int sheetsCount)
        {
            // The empty icon depends only on sheetsCount, so a folder holding subfolders but no
            // sheets shows as empty.
            icon.sprite = sheetsCount > 0 ? foldersSprite : emptyFolderSprite;
            
            selectedCaption.text = folderName;
            
            RefreshSheetsCount(sheetsCount);
        }

        private void RefreshSheetsCount(int sheetsCount)
        {
            // Only exactly one sheet uses the singular text; 0 and 2 both use the formatted plural
            // key.
            if (sheetsCount == 1)
            {
                sheetsCaption.text = "DocumentsGallery.Info.OneSheet".LocalizeString();
            }
            else
            {
                sheetsCaption.text = "DocumentsGallery.Info.NSheets".LocalizeString().FormatString(sheetsCount);
            }
        }

        public enum State
        {
            OnlyFolders,
            FoldersAndFiles,
            EmptyFoldersAndFiles,
            OnlyEmptyFolders
        }
    }
}
