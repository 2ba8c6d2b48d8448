/*
 * Edits which CDE items are made available offline and applies the changes in batches per
 * provider. The context keeps two sets: base selectedItems holds items to switch on, and
 * deselectedItems holds items that already have MAO set but should be switched off. The displayed
 * selection therefore combines stored MAO state with pending edits. ApplyChanges hands both sets
 * to MAOStateChanger, where each item registers its id with the changer for its provider through
 * SetAvailableOffline, and every changer then sends its set and unset lists.
 */
using System.Collections.Generic;
using aux;
using vim;

namespace cde.multioperations
{
    public class MAOMultiOperationContext : BaseMultiOperationContext
    {
        public MAOMultiOperationContext()
        {
            deselectedItems = new HashSet<BaseMultiOperationItem> ();
        }
        
        public override string OperationDescription => UserText.MAOCDEMultiOpDescription;
        public override bool IsAffectCDEItemFlags => true;
        public override MultiOperationType MultiOperationType => global::cde.multioperations.MultiOperationType.MAO;

        /// <summary>
        /// Items that have MAO set now and that the user switched off; these are pending removals,
        /// not selections.
        /// </summary>
        private HashSet<BaseMultiOperationItem> deselectedItems;
        
        public override bool IsItemSelected(BaseMultiOperationItem item)
        {
            // We count already converted items as selected because that state can't be
            // changed in Field and we don't want to show inaccurate information
            return base.IsItemSelected(item) || (item.IsMAO && !deselectedItems.Contains(item)) || item.IsConvertedToSheet;
        }

        /// <summary>
        /// Returns whether the change was taken. Selecting an MAO item again that was switched off
        /// just cancels the pending removal. Non-MAO items use the base selection. Switching off an
        /// MAO item records a removal. Selecting an MAO item that has no pending removal returns
        /// false, because it already shows as selected.
        /// </summary>
        public override bool SetItemSelection(BaseMultiOperationItem item, bool needsToBeSelected)
        {
            if (needsToBeSelected && deselectedItems.Remove(item))
                return true;
            if (!item.IsMAO && base.SetItemSelection(item, needsToBeSelected))
                return true;
            if (item.IsMAO && !needsToBeSelected)
            {
                deselectedItems.Add(item);
                return true;
            }

            return false;
        }

        public override bool CheckSelectionIsEmpty()
        {
            // Pending removals count as a non-empty selection, so a change that only switches
            // items off can still be applied.
            return base.CheckSelectionIsEmpty() && deselectedItems.Count == 0;
        }

        public override string GetCurrentSelectionText()
        {
            // Shows pending additions and removals, for example 3 enabled and 1 disabled.
            return string.Format(UserText.XEnabledYDisabledFormat, selectedItems.Count, deselectedItems.Count);
        }

        public override bool IsItemSelectable(BaseMultiOperationItem item)
        {
            return true;
        }

        /// <summary>
        /// All selected items are already downloaded in order to convert them to a sheet.
        /// Selection is defaulted to be True for these "offline" items and thus they can't be highlighted.
        /// However we don't want to show inaccurate information or allow the to be changed.
        /// </summary>
        /// <param name="item">The sheet item to check for interactions</param>
        /// <returns>True if the item can be interacted with and highlight its corresponding asset</returns>
        public override bool IsItemInteractable(BaseMultiOperationItem item)
        {
            return !item.IsConvertedToSheet;
        }

        protected override void ApplyChanges()
        {
            // false marks this as a multi-toggle change for statistics.
            var mapper = new MAOStateChanger(selectedItems, deselectedItems, false);
            mapper.Apply();
            Trace.Information(string.Format(UserText.CDEMAOChangedInformationFormat, UserText.DownloadForField));
        }
    }
    
    /// <summary>
    /// Gathers offline-availability changes per provider and sends them as one batch per provider
    /// and direction.
    /// </summary>
    public class MAOStateChanger
    {
        /// <summary>
        /// One public changer per provider, so each item can reach the right one from
        /// SetAvailableOffline.
        /// </summary>
        public readonly ProcoreChanger Procore;
        public readonly ForgeChanger Forge;
        public readonly BoxChanger Box;
        public readonly SharepointChanger Sharepoint;
        public readonly AsiteChanger Asite;

        private readonly HashSet<BaseMultiOperationItem> itemsToSetMAO;
        private readonly HashSet<BaseMultiOperationItem> itemsToUnsetMAO;
        private readonly bool singleToggleOp;
        /// <summary>
        /// Same instances as the public fields, in the order Apply flushes them.
        /// </summary>
        private readonly IChanger[] changers;

        public MAOStateChanger(HashSet<BaseMultiOperationItem> itemsToSetMAO,
            HashSet<BaseMultiOperationItem> itemsToUnsetMAO, bool singleToggleOp)
        {
            this.itemsToSetMAO = itemsToSetMAO;
            this.itemsToUnsetMAO = itemsToUnsetMAO;
            this.singleToggleOp = singleToggleOp;
            Procore = new ProcoreChanger();
            Forge = new ForgeChanger();
            Box = new BoxChanger();
            Sharepoint = new SharepointChanger();
            Asite = new AsiteChanger();
            changers = new IChanger[]
            {
                Procore,
                Forge,
                Box,
                Sharepoint,
                Asite
            };
        }

        /// <summary>
        /// Collecting must finish before the changers run, since each changer sends everything it
        /// gathered in one pass; null sets are allowed and skipped.
        /// </summary>
        public void Apply()
        {
            if (itemsToSetMAO != null)
            {
                foreach (var item in itemsToSetMAO)
                {
                    item.SetAvailableOffline(this, true);
                }
            }

            if (itemsToUnsetMAO != null)
            {
                foreach (var item in itemsToUnsetMAO)
                {
                    item.SetAvailableOffline(this, false);
                }
            }

            foreach (var changer in changers)
            {
                changer.Apply();
            }

            // Statistics record whether one toggle or several changed.
            Statistics.AddStat(
                singleToggleOp
                    ? StatActionType.CDEMaoSingleToggleChanged
                    : StatActionType.CDEMaoMultipleTogglesChanged);
        }

        private interface IChanger
        {
            void Apply();
        }

        /// <summary>
        /// Maps a provider's file and folder types to ids and routes each id to the matching list,
        /// so subclasses only supply the id getters and the batch call.
        /// </summary>
        public abstract class FileFolderChanger<TFile, TFolder, TId> : BaseChanger<TId>
        {
            public void SetAvailableOffline(TFile file, bool isAvailableOffline)
            {
                AddFileId(GetIdFrom(file), isAvailableOffline);
            }

            public void SetAvailableOffline(TFolder folder, bool isAvailableOffline)
            {
                AddFolderId(GetIdFrom(folder), isAvailableOffline);
            }

            protected abstract TId GetIdFrom(TFile file);
            protected abstract TId GetIdFrom(TFolder folder);
        }

        public sealed class ProcoreChanger :
            FileFolderChanger<amazon.lib.Procore.File, amazon.lib.Procore.Folder, long?>
        {
            protected override long? GetIdFrom(amazon.lib.Procore.File file)
            {
                return file.id;
            }

            protected override long? GetIdFrom(amazon.lib.Procore.Folder folder)
            {
                return folder.id;
            }

            /// <summary>
            /// Each subclass forwards its lists to its provider helper's
            /// SetCDEItemsAvailableOffline.
            /// </summary>
            protected override void ApplyAvailableOffline(List<long?> folders, List<long?> files, bool value)
            {
                ProcoreHelper.SetCDEItemsAvailableOffline(folders, files, value);
            }
        }

        public sealed class AsiteChanger : FileFolderChanger<amazon.lib.CDE.Asite.File, amazon.lib.CDE.Asite.Folder, ralveto.CDE.Asite.Id>
        {
            protected override void ApplyAvailableOffline(List<ralveto.CDE.Asite.Id> folders, List<ralveto.CDE.Asite.Id> files, bool value)
            {
                AsiteHelper.SetCDEItemsAvailableOffline(folders, files, value);
            }
            
            protected override ralveto.CDE.Asite.Id GetIdFrom(amazon.lib.CDE.Asite.File file)
            {
                return file.id;
            }

            protected override ralveto.CDE.Asite.Id GetIdFrom(amazon.lib.CDE.Asite.Folder folder)
            {
                return folder.id;
            }
        }

        public sealed class ForgeChanger : FileFolderChanger<amazon.lib.Forge.ItemInfo, amazon.lib.Forge.FolderInfo,
            string>
        {
            protected override string GetIdFrom(amazon.lib.Forge.ItemInfo file)
            {
                return file.id;
            }

            protected override string GetIdFrom(amazon.lib.Forge.FolderInfo folder)
            {
                return folder.id;
            }

            protected override void ApplyAvailableOffline(List<string> folders, List<string> files, bool value)
            {
                ForgeHelper.SetCDEItemsAvailableOffline(folders, files, value);
            }
        }

        /// <summary>
        /// Derives from BaseChanger directly because one item type stands for both files and
        /// folders; BoxHelper.CheckIsFolder picks the list.
        /// </summary>
        public sealed class BoxChanger : BaseChanger<string>
        {
            public void SetAvailableOffline(amazon.lib.Box.ItemShort item, bool isAvailableOffline)
            {
                if (BoxHelper.CheckIsFolder(item))
                {
                    AddFolderId(item.id, isAvailableOffline);
                }
                else
                {
                    AddFileId(item.id, isAvailableOffline);
                }
            }

            protected override void ApplyAvailableOffline(List<string> folders, List<string> files, bool value)
            {
                BoxHelper.SetCDEItemsAvailableOffline(folders, files, value);
            }
        }

        public sealed class SharepointChanger : FileFolderChanger<amazon.lib.CDE.SharePoint.SPFile, amazon.lib.CDE.SharePoint.SPFolder, string>
        {
            protected override string GetIdFrom(amazon.lib.CDE.SharePoint.SPFile file)
            {
                return file.id;
            }

            protected override string GetIdFrom(amazon.lib.CDE.SharePoint.SPFolder folder)
            {
                return folder.id;
            }

            protected override void ApplyAvailableOffline(List<string> folders, List<string> files, bool value)
            {
                SharepointHelper.SetCDEItemsAvailableOffline(folders, files, value);
            }
        }

        /// <summary>
        /// Collects ids in four lists split by kind and direction; Apply sends at most two batch
        /// calls, one to enable and one to disable.
        /// </summary>
        public abstract class BaseChanger<TId> : IChanger
        {
            private readonly List<TId> fileToSet = new List<TId>();
            private readonly List<TId> fileToUnset = new List<TId>();
            private readonly List<TId> folderToSet = new List<TId>();
            private readonly List<TId> folderToUnset = new List<TId>();

            /// <summary>
            /// Parameter order is folders, then files, and Apply passes the lists in that order.
            /// </summary>
            protected abstract void ApplyAvailableOffline(List<TId> folders, List<TId> files, bool value);

            protected void AddFileId(TId id, bool isAvailableOffline)
            {
                if (isAvailableOffline)
                {
                    fileToSet.Add(id);
                }
                else
                {
                    fileToUnset.Add(id);
                }
            }

            protected void AddFolderId(TId id, bool isAvailableOffline)
            {
                if (isAvailableOffline)
                {
                    folderToSet.Add(id);
                }
                else
                {
                    folderToUnset.Add(id);
                }
            }

            public void Apply()
            {
                // A direction with no ids is not sent, so an empty changer makes no call at all.
                if (fileToSet.Count > 0 || folderToSet.Count > 0)
                {
                    ApplyAvailableOffline(folderToSet, fileToSet, true);
                }

                if (fileToUnset.Count > 0 || folderToUnset.Count > 0)
                {
                    ApplyAvailableOffline(folderToUnset, fileToUnset, false);
                }
            }
        }
    }
}
