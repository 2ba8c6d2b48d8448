/*
 * Lets the user make a list of search sets shared in one of four ways, runs the chosen way on OK
 * and reports its success to the caller's callback. Open resets the popup, finds the non-shared
 * root folders above the given sets, and enables or disables the radio buttons from that. Each
 * radio change sets currentState, which decides which input is interactable and when OK is
 * enabled. On OK, TryRunSelectedOperation branches on the state; each operation changes ParentGUID
 * and share on the set objects and then saves them through DataBridge.UpdateSearchSets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using amazon.lib;
using ClashDetection.GroupingPopupComponents;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using AppProfiler;
using aux;
using ClashDetection.GroupingPopupComponents.SelectionAB;
using SSet;
using static vim.Marker;

namespace ClashDetection
{
    public class ShareSearchSetsPopup : PopupBase
    {
        /// <summary>
        /// Name of the root-level folder that TryMoveToCDFolder looks up with GetFolder, or creates
        /// if it is not there; the match is exact and checks root sets only.
        /// </summary>
        private const string CDFolderName = "Clash Detection";
        [SerializeField] private ShareSearchSetsPopupView view;

        /// <summary>
        /// The values are in radio-button order: RadioGroupValueChangedHandler turns the selected
        /// index straight into a value, and Open selects index 0 to go with MoveToCDFolder.
        /// </summary>
        private enum eState
        {
            MoveToCDFolder,
            ShareParentFolders,
            MoveToExistFolder,
            CreateNewFolder
        }
        
        /// <summary>
        /// Rebuilt on every Open and cleared on close; it holds each non-shared root folder above
        /// the selected sets once, and is read by the caption, the radio interactability and
        /// ShareParentFolders.
        /// </summary>
        private List<vim.MarkerSearchSet> parentFoldersToShare = new List<vim.MarkerSearchSet>();
        /// <summary>
        /// This is the caller's list, kept by reference; the operations change its elements in
        /// place and then save them.
        /// </summary>
        private List<vim.MarkerSearchSet> selectedSets;

        protected override PopupBaseView baseView => view;

        private eState currentState = eState.MoveToCDFolder;

        /// <summary>
        /// Only a dropdown option sets this; SelectFolder(null) leaves it as it is, so Open and
        /// OnClosed null it directly.
        /// </summary>
        private vim.MarkerSearchSet selectedFolder;

        private Action<bool> callback;


        protected override void Awake()
        {
            base.Awake();
            view.RadioGroup.OnSelectionChanged += RadioGroupValueChangedHandler;
            // The dropdown is filled just before it opens, so its options come from the sets
            // loaded at that moment.
            view.SelectExistFolderButton.BeforeOpening += BuildSelectionFolderDropdown;
            view.NewFolderNameInputFolder.onValueChanged.AddListener(value => RefreshOkButton());
        }

        public void Open(List<vim.MarkerSearchSet> sets, Action<bool> callback)
        {
            selectedFolder = null;
            selectedSets = sets;
            this.callback = callback;
            
            // SetCurrentState is called right after this, so the state and the inputs match index
            // 0 whether or not Select raises OnSelectionChanged.
            view.RadioGroup.Select(0);
            SetCurrentState(eState.MoveToCDFolder);
            
            SelectFolder(null); //clear selected folder name
            view.NewFolderNameInputFolder.text = string.Empty; //clear text in input field
            
            // This must come before the next two calls, because both of them read
            // parentFoldersToShare.
            CollectAllParentFoldersOfSelectedSets();
            RefreshSharedParentCaption();
            RefreshRadioButtonInteractable();
            SetIsActive(true);
        }
        
        //walk up tree and collect all parent folders. then we have to update it.
        private void CollectAllParentFoldersOfSelectedSets()
        {
            parentFoldersToShare.Clear();
            //we want only unique parents
            HashSet<vim.MarkerSearchSet> parentSets = new HashSet<vim.MarkerSearchSet>();
            foreach (vim.MarkerSearchSet searchSet in selectedSets)
            {
                //selected set in root folder, we don't have to update any parent folder
                if (searchSet.ParentGUID == Guid.Empty)
                    continue;
                
                //some parent folder may be personal, it means we have to update it
                var parent = GetHighestParentFolder(searchSet);
                // For example, if two selected sets both sit somewhere under the personal root
                // folder X, each walk reaches X and the HashSet keeps X once; a shared root adds
                // nothing.
                if(parent.share != vim.MarkerSearchSet.ShareEnum.Shared)
                    parentSets.Add(parent);
            }
            
            parentFoldersToShare.AddRange(parentSets);
        }

        private void RefreshSharedParentCaption()
        {
            StringBuilder builder = new StringBuilder();
            bool first = true;
            foreach (var f in parentFoldersToShare)
            {
                if(!first)
                    builder.Append(",");
                builder.Append("\"" + f.Name + "\"");
                first = false;
            }

            string foldersNames = builder.ToString();
            if(string.IsNullOrEmpty(foldersNames))
                view.ShareParentFolderRadioButton.SetCaption(UserText.ClashDetection_ShareSetsHelper_ShareParentFolders); 
            else
               view.ShareParentFolderRadioButton.SetCaption(string.Format(UserText.ClashDetection_ShareSetsHelper_ShareParentFoldersWithBrackets, foldersNames));
        }
        
        //parent folders can be shared only if there are any,
        //moving to an exist folder needs at least one shared folder
        void RefreshRadioButtonInteractable()
        {
            // The set list is loaded fresh on every Open; if any loaded set is a shared folder,
            // the move-to-existing option is enabled.
            bool hasParentFolders = parentFoldersToShare.Count > 0;
            List<vim.MarkerSearchSet> sets = new List<vim.MarkerSearchSet>();
            SSet.DataBridge.LoadSearchSets(sets);
            bool hasSharedFolder = sets.Find(s=>s.IsSharedFolder()) != null;
            view.ShareParentFolderRadioButton.SetInteractable(hasParentFolders);
            view.MoveToExistShareFolderRadioButton.SetInteractable(hasSharedFolder);
        }


        private void RadioGroupValueChangedHandler(int value)
        {
            var newState = EnumUtil.FromInt(value, eState.CreateNewFolder);
            SetCurrentState(newState);
        }

        private void SetCurrentState(eState state)
        {
            currentState = state;

            // Only the input of the active option can be used; the others are locked until their
            // option is selected.
            view.SelectExistFolderButton.interactable = state == eState.MoveToExistFolder;
            view.NewFolderNameInputFolder.interactable = state == eState.CreateNewFolder;
            RefreshOkButton();
        }

        private void BuildSelectionFolderDropdown()
        {
            List<DropdownOptions> dropdownOptions = new List<DropdownOptions>();
            List<vim.MarkerSearchSet> sets = new List<vim.MarkerSearchSet>();
            SSet.DataBridge.LoadSearchSets(sets);
            //Only shared root folder
            foreach (var set in sets)
            {
                if(set.ParentGUID != Guid.Empty)
                    continue;

                if (!set.IsSharedFolder())
                    continue;

                vim.MarkerSearchSet currentFolder = set;
                // The lambda captures this folder, so picking the option calls SelectFolder with
                // it.
                dropdownOptions.Add(new DropdownOptions(currentFolder.Name,null,null,()=>SelectFolder(currentFolder)));
            }
            
            view.SelectionFolderDropdown.SetOptions(dropdownOptions);
        }

        private void SelectFolder(vim.MarkerSearchSet folder)
        {
            // Null only puts back the prompt caption; it does not clear selectedFolder.
            if (folder == null)
            {
                view.SelectedFolderName.text = UserText.Select_Button;
            }
            else
            {
                view.SelectedFolderName.text = folder.Name;
                selectedFolder = folder;
            }
            
            RefreshOkButton();
        }

        private void RefreshOkButton()
        {
            // MoveToCDFolder and ShareParentFolders need no more input, so for them OK stays
            // enabled.
            bool needToEnable = true;
            if (currentState == eState.MoveToExistFolder)
                needToEnable = selectedFolder != null;
            
            else if(currentState == eState.CreateNewFolder)
                needToEnable = !string.IsNullOrWhiteSpace(view.NewFolderNameInputFolder.text);

            view.ButtonOk.interactable = needToEnable;
        }

        protected override void OnCloseWithCancelHandler()
        {
            // The field is cleared before the call, so this callback can't run a second time for
            // the same Open.
            Action<bool> tempCallback = callback;
            callback = null;
            tempCallback?.Invoke(false);
            
            SetIsActive(false);
            OnClosed();
        }

        protected override void OnCloseWithOkHandler()
        {
            // The operation runs first, so the callback gets its real result before the popup is
            // hidden.
            var result = TryRunSelectedOperation();
            
            Action<bool> tempCallback = callback;
            callback = null;
            tempCallback?.Invoke(result);
            
            SetIsActive(false);
            OnClosed();
        }
        
        private void OnClosed()
        {
            parentFoldersToShare.Clear();
            selectedFolder = null;
        }
        
        
        private bool TryRunSelectedOperation()
        {
            switch (currentState)
            {
                case eState.MoveToCDFolder:
                    return TryMoveToCDFolder();
                
                case eState.ShareParentFolders:
                    return ShareParentFolders();

                case eState.MoveToExistFolder:
                    return MoveToExistFolder();
                
                case eState.CreateNewFolder:
                    return CreateNewFolder();
            }
            // Reached only for a state outside the four cases above.
            return true;
        }
        
        private bool TryMoveToCDFolder()
        {
            //check if we already have cd folder and try to find it
            vim.MarkerSearchSet cdFolder = GetFolder(CDFolderName);
            
            //we don't have cd folder - create it
            if (cdFolder == null)
            {
                // The new folder is added as a root folder, since it is built with no parent.
                ResultInfo result = vim.Marker.api.SearchSets.Add(new List<vim.MarkerSearchSet> { new vim.MarkerSearchSet(vim.MarkerSearchSet.NodeRole.Folder,CDFolderName) });
                if (!result.IsOk)
                {
                    Debug.LogError($"Can't create CD folder. Error: {result}");
                    return false;
                }
                // The lookup runs again to get the stored folder with its GUID; GetFolder loads
                // the sets on each call.
                cdFolder = GetFolder(CDFolderName);
            }

            if (cdFolder == null)
            {
                Debug.LogError("Can't get or create CD folder.");
                return true;
            }
            
            List<vim.MarkerSearchSet> updatableList = new List<vim.MarkerSearchSet>();
            // If the folder is personal, it and every set below it are made shared in the same
            // batch as the moved sets.
            if (cdFolder.share != vim.MarkerSearchSet.ShareEnum.Shared)
            {
                var allChildren = GetSelfAndChildren(cdFolder);
                foreach (var searchSet in allChildren)
                {
                    //shared recursively
                    searchSet.share = vim.MarkerSearchSet.ShareEnum.Shared;
                    updatableList.Add(searchSet);
                }
                
            }
            
            //move sets
            foreach (vim.MarkerSearchSet set in selectedSets)
            {
                // Only the selected sets are re-parented and shared; sets below a selected folder
                // keep their own share value.
                set.ParentGUID = cdFolder.GUID;
                set.share = vim.MarkerSearchSet.ShareEnum.Shared;
                updatableList.Add(set);
            }
            
            // All changes are saved in one call; on failure the objects in memory stay changed and
            // false goes to the callback.
            var resultUpdate = SSet.DataBridge.UpdateSearchSets(updatableList);
            if (!resultUpdate.IsOk)
            {
                Debug.LogError($"Can't update affected sets. Error: {resultUpdate}");
                return false;
            }
            return true;
        }

        private vim.MarkerSearchSet GetFolder(string name)
        {
            List<vim.MarkerSearchSet> allSets = new List<vim.MarkerSearchSet>();
            SSet.DataBridge.LoadSearchSets(allSets);
            foreach (var searchSet in allSets)
            {
                // Only root-level sets can match, and the first set with that exact name wins.
                if (searchSet.Name == name && searchSet.ParentGUID == Guid.Empty)
                    return searchSet;
            }
            return null;
        }

        private bool ShareParentFolders()
        {
            List<vim.MarkerSearchSet> updatableList = new List<vim.MarkerSearchSet>();
            foreach (var parentFolder in parentFoldersToShare)
            {
                // Each folder yields itself and all the sets below it, and each of them is marked
                // shared.
                var allChildren = GetSelfAndChildren(parentFolder);
                foreach (var searchSet in allChildren)
                {
                    //shared recursively
                    searchSet.share = vim.MarkerSearchSet.ShareEnum.Shared;
                    updatableList.Add(searchSet);
                }
            }

            var result = SSet.DataBridge.UpdateSearchSets(updatableList);
            if (!result.IsOk)
            {
                Debug.LogError($"Can't share parent folders. Error: {result}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// This is a lazy iterator: the sets are loaded when enumeration starts, and recursive
        /// calls pass the same list down, so one walk loads them only once. It goes depth-first in
        /// pre-order, so root F with children S and folder G holding T gives F, then the subtree of
        /// each child in list order: F, S, G, T if S is listed before G. A list given as empty is
        /// loaded again.
        /// </summary>
        private IEnumerable<vim.MarkerSearchSet> GetSelfAndChildren(vim.MarkerSearchSet parent, List<vim.MarkerSearchSet> allSets = null)
        {
            if (allSets == null || allSets.Count == 0)
            {
                // load all sets, if we don't have them yet
                allSets = new List<vim.MarkerSearchSet>();
                SSet.DataBridge.LoadSearchSets(allSets);
            }

            yield return parent;
            
            //if parent is a folder - enumerate all children of this folder
            if (parent.IsFolder())
            {
                foreach (var set in allSets)
                {
                    if (set.ParentGUID == parent.GUID)
                    {
                        //enumerate all children recursively
                        var subchildren = GetSelfAndChildren(set, allSets);
                        foreach (var subchild in subchildren)
                        {
                            yield return subchild;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follows ParentGUID through GetLoaded until it reaches a set with no parent, and returns
        /// that root ancestor; a set that is already at root is returned as it is.
        /// </summary>
        private vim.MarkerSearchSet GetHighestParentFolder(vim.MarkerSearchSet set)
        {
            // if folder is root folder - return it
            if (set.ParentGUID == Guid.Empty)
                return set;
            
            //find parent folder
            var parent = vim.Marker.api.SearchSets.GetLoaded(set.ParentGUID);
            return GetHighestParentFolder(parent);
        }
        
        private bool MoveToExistFolder()
        {

            // OK is disabled until a folder is selected, but the check runs again here before any
            // set is changed.
            if (selectedFolder == null  || selectedFolder.share != vim.MarkerSearchSet.ShareEnum.Shared)
            {
                Debug.LogError("Trying to move selected search sets to a null or personal folder");
                return false;
            }

            foreach (var set in selectedSets)
            {
                set.ParentGUID = selectedFolder.GUID;
                set.share = vim.MarkerSearchSet.ShareEnum.Shared;
            }
            
            var result = SSet.DataBridge.UpdateSearchSets(selectedSets);
            if (!result.IsOk)
            {
                Debug.LogError($"Can't move selected sets to the selected set. Error: {result}");
                return false;
            }
            return true;
        }
        
        private bool CreateNewFolder()
        {
            string newFolderName = view.NewFolderNameInputFolder.text;
            if (string.IsNullOrWhiteSpace(newFolderName))
            {
                Debug.LogError("Trying to create folder with empty name");
                return false;
            }

            newFolderName = Panels3D.GetSearchSetUniqName(newFolderName);
            var folder = new vim.MarkerSearchSet(vim.MarkerSearchSet.NodeRole.Folder, newFolderName);
            
            //create empty folder
            var result = vim.Marker.api.SearchSets.Add(new List<vim.MarkerSearchSet> { folder });
            if (!result.IsOk)
            {
                Debug.LogError($"Can't create folder. Error: {result}");
                return false;
            }
            //shared empty folder
            folder.share = vim.MarkerSearchSet.ShareEnum.Shared;
            result = SSet.DataBridge.UpdateSearchSets(new List<vim.MarkerSearchSet> { folder });
            if (!result.IsOk)
            {
                Debug.LogError($"Can't share folder. Error: {result}");
                return false;
            }
            
            //move selected sets inside crated folder
            foreach (var set in selectedSets)
            {
                set.ParentGUID = folder.GUID;
                set.share = vim.MarkerSearchSet.ShareEnum.Shared;
            }
            
            // A failed save here leaves the new folder shared and empty, and false goes to the
            // callback.
            result = SSet.DataBridge.UpdateSearchSets(selectedSets);
            if (!result.IsOk)
            {
                Debug.LogError($"Can't move selected sets to folder. Error: {result}");
                return false;
            }
            return true;
        }
    }
}
