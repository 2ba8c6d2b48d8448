/*
 * Moves document nodes into a target folder after the user confirms in a results popup. Run
 * borrows pooled collections into fields, then ShowPopupAndWaitDecision checks each node for an
 * error: it fails if it is already in the target folder or if it or its children lack move rights.
 * The check also counts successes and failures by sheet or folder and gathers source folder names
 * for the group headings. The popup buttons depend on whether anything can move. On confirmation
 * the movable nodes and the folder go to the move callback, a success notification is shown, and
 * the caller-supplied statistics builder is finished.
 */
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project;
using System;
using System.Threading.Tasks;
using System.Linq;
using documents.v2.operationResults;
using UnityEngine.Pool;
using ui7;

namespace documents.v2.operations
{
    public class MoveNodesOperation
    {
        private readonly IReadOnlyCollection<DocumentNode> nodes;
        private readonly DocumentFolderNode folder;
        
        private readonly OperationResultsPopup operationResPopup;
        private readonly Action<List<DocumentNode>, DocumentFolderNode> moveToAction;
        private readonly  StatisticController.StatsMoveBuilder stats;
        
        /// <summary>
        /// Distinct parent folder names on each side; their count chooses one-folder or
        /// several-folders wording.
        /// </summary>
        private HashSet<string> willMoveFromFolders;
        private HashSet<string> cannotMoveFromFolders;
        
        
        private List<DocumentNode> nodesToMove;
        /// <summary>
        /// Counters are only incremented and are read both for headings and for the notification
        /// caption after the popup closes.
        /// </summary>
        private int successFolders;
        private int successFiles;
        private int failFolders;
        private int failFiles;

        public MoveNodesOperation(
            IReadOnlyCollection<DocumentNode> nodes,
            DocumentFolderNode folder,
            OperationResultsPopup operationResPopup,
            Action<List<DocumentNode>, DocumentFolderNode> moveToAction,
            StatisticController.StatsMoveBuilder stats
            )
        {
            this.stats = stats;

            this.nodes = nodes;
            this.folder = folder;
            this.operationResPopup = operationResPopup;
            this.moveToAction = moveToAction;
        }

        /// <summary>
        /// Async void; the pooled collections go back to the pool when this method finishes, after
        /// the popup and the move callback have run.
        /// </summary>
        public async void Run()
        {
            using var _ = CollectionPool<List<DocumentNode>, DocumentNode>.Get(out nodesToMove);
            using var __ = CollectionPool<HashSet<string>, string>.Get(out willMoveFromFolders);
            using var ___ = CollectionPool<HashSet<string>, string>.Get(out cannotMoveFromFolders);
            
            if (await ShowPopupAndWaitDecision() == false)
            {
                stats.Cancel();
                return;
            }

            // Only nodes with no error are passed, together with the target folder.
            moveToAction?.Invoke(nodesToMove, folder);
            OperationNotification.Instance.ShowSuccess(GetNotificationCaption());
            
            stats.Finish();
        }

        private Task<bool> ShowPopupAndWaitDecision()
        {
            // A fresh list is used here rather than a pooled one, and each node gets one row
            // carrying its error text, or null on success.
            var resultsItems = new List<OperationResultsPopup.ResultItem>();

            foreach (var node in nodes)
            {
                string error = GetErrorString(node);
                resultsItems.Add(new OperationResultsPopup.ResultItem(node.GetSprite(), node.GetNameAndDescription(), error)
                );

                // A null or empty error means the node can move; anything else counts as a
                // failure.
                if (error.IsNullOrEmpty())
                    ProcessSuccessNode(node);
                else
                    ProcessFailNode(node);
            }

            string successTitle = GetGroupTitle(successFolders, successFiles, true, willMoveFromFolders);
            string failTitle = GetGroupTitle(failFolders, failFiles, false, cannotMoveFromFolders);
            // The same "to the folder" caption is attached to both groups.
            var moveToFolderName = "DocumentsGallery.WillBeMoved.ToTheFolder".LocalizeString().FormatString(folder.Name);
            OperationResultsPopup.Config cfg = new OperationResultsPopup.Config
            {
                Title = "DocumentsGallery.MoveSheetsAndFolders".LocalizeString(),
                SuccessGroupName = successTitle,
                SuccessGroupAddCaption = moveToFolderName,
                FailGroupName = failTitle,
                FailGroupAddCaption = moveToFolderName,
                Items = resultsItems
            };

            // The flags come from the totals just counted; for example, 2 failures and 0 successes
            // disables Apply.
            SetupButtonsConfig(ref cfg, failFiles + failFolders > 0, successFiles + successFolders > 0);

            return operationResPopup.OpenAsTask(cfg);
        }

        private void ProcessSuccessNode(DocumentNode node)
        {
            nodesToMove.Add(node);

            if (node.IsFolder)
                successFolders++;
            else
                successFiles++;

            if (node.Parent != null)
                willMoveFromFolders.Add(node.Parent.Name);
        }

        /// <summary>
        /// Each failure, whatever its reason, adds one rights error to stats.
        /// </summary>
        private void ProcessFailNode(DocumentNode node)
        {
            if (node.IsFolder)
                failFolders++;
            else
                failFiles++;

            if (node.Parent != null)
                cannotMoveFromFolders.Add(node.Parent.Name);

            stats.AddError(StatisticController.ExportErrors.Rights);
        }

        
        /// <summary>
        /// Mixed moves use the combined caption, as does the fallback when both counts are zero.
        /// </summary>
        private string GetNotificationCaption()
        {
            return (successFolders, successFiles) switch
            {
                (> 0, > 0) => "DocumentsGallery.Notifications.MovedSheetsAndFolders".LocalizeString(),
                (> 0, 0) => "DocumentsGallery.Notifications.MovedFolders".LocalizeString(),
                (0, > 0) => "DocumentsGallery.Notifications.MovedSheets".LocalizeString(),
                _ => "DocumentsGallery.Notifications.MovedSheetsAndFolders".LocalizeString()
            };
        }

        /// <summary>
        /// Same key-building scheme as the delete heading but under DocumentsGallery.WillBeMoved.
        /// For example, 0 folders and 4 sheets from three parents gives key
        /// ...Fail.Sheets.FromDifferentFolders for the fail group, formatted with (4, "3"). Nodes
        /// with no parent add no name, so a non-empty group can still return null.
        /// </summary>
        private static string GetGroupTitle(int folders, int files, bool success, HashSet<string> movedFromFolders)
        {
            if ((folders == 0 && files == 0) || movedFromFolders.Count == 0)
                return null;

            var property = folders switch
            {
                > 0 when files > 0 => "SheetsAndFolders",
                > 0 when files == 0 => "Folders",
                0 => files switch
                {
                    > 0 => "Sheets",
                    _ => "SheetsAndFolders"
                },
                _ => "SheetsAndFolders"
            };

            var finishPart = success ? "Success" : "Fail";

            string middlePart;
            string fromString;

            if (movedFromFolders.Count == 1)
            {
                middlePart = "FromOneFolder";
                fromString = movedFromFolders.First();
            }
            else
            {
                middlePart = "FromDifferentFolders";
                fromString = movedFromFolders.Count.ToString();
            }

            var neededString = $"DocumentsGallery.WillBeMoved.{finishPart}.{property}.{middlePart}".LocalizeString();

            return (folders, files) switch
            {
                (0, > 0) => neededString.FormatString(files, fromString),
                (> 0, 0) => neededString.FormatString(folders, fromString),
                (> 0, > 0) => neededString.FormatString(files, fromString, folders),
                _ => neededString.FormatString(files, fromString, folders)
            };
        }

        private string GetErrorString(DocumentNode n)
        {
            // Checked before rights, so a node already in the target folder reports that reason
            // even if it also lacks move rights; the comparison is by reference to the target
            // folder instance.
            if (n.Parent == folder)
                return "DocumentsGallery.WillBeMoved.Fail.AlreadyInFolder".LocalizeString();

            if (!n.HasRightsForOperationWithSelfAndChildren(SheetsHelper.eSheetActions.MOVE))
            {
                return n.IsFolder
                    ? "DocumentsGallery.NoRightsToMoveFolder".LocalizeString()
                    : "DocumentsGallery.NoRightsToMoveSheet".LocalizeString();
            }

            return null;
        }

        /// <summary>
        /// When everything failed, Apply is disabled and Cancel becomes a primary OK button; in
        /// every other case, including no items at all, Apply is labelled Move.
        /// </summary>
        private static void SetupButtonsConfig(ref OperationResultsPopup.Config cfg, bool hasFailedItems, bool hasSucceededItems)
        {
            if (hasFailedItems && !hasSucceededItems)
            {
                cfg.DisableApplyButton = true;
                cfg.OverrideButtonCancelCaption = "Button.OK".LocalizeString();
                cfg.OverrideCancelButtonStyle = StyledButtonStyle.Primary;
            }
            else
                cfg.ApplyButtonText = "DocumentsGallery.Move".LocalizeString();
        }
    }
}
