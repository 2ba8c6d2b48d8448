/*
 * Asks the user to confirm deleting a set of document nodes and then deletes the ones they may
 * delete. Run borrows pooled collections, then ShowPopupAndWaitDecision checks each node's delete
 * rights for itself and its children and sorts it into a success or fail group. That step also
 * counts sheets and folders and gathers parent folder names, which GetGroupTitle turns into group
 * headings for the results popup. If the user confirms, only the permitted nodes go to the delete
 * callback, and a notification built from the stored counts is shown. The statistics builder is
 * created in Run and is either cancelled or finished.
 */
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project;
using System;
using System.Threading.Tasks;
using documents.v2.operationResults;
using System.Linq;
using UnityEngine.Pool;

namespace documents.v2.operations
{
    public class DeleteSheetsOperation
    {
        private IReadOnlyCollection<DocumentNode> nodes;
        private OperationResultsPopup operationResPopup;
        private Action<List<DocumentNode>> deleteNodeAction;
        
        /// <summary>
        /// Names of parent folders of nodes that will be deleted, one entry per distinct name; the
        /// count picks the one-folder or several-folders wording.
        /// </summary>
        private HashSet<string> willDeleteFromFolders;
        /// <summary>
        /// Parent folder names of nodes refused for lack of rights, used the same way for the fail
        /// group heading.
        /// </summary>
        private HashSet<string> cannotDeleteFromFolders;
        private StatisticController.EnterPoint enterPoint;
        private  StatisticController.StatsDeleteBuilder stats;
        
        /// <summary>
        /// Filled during the popup step with nodes that passed the rights check; this is the list
        /// handed to the delete callback.
        /// </summary>
        private List<DocumentNode> nodesToDelete;
        /// <summary>
        /// Success counts copied out of the popup step so GetNotificationCaption can read them
        /// after the await.
        /// </summary>
        private int deletedSheets;
        private int deletedFolders;

        public DeleteSheetsOperation(IReadOnlyCollection<DocumentNode> nodes, 
            OperationResultsPopup operationResPopup,
            StatisticController.EnterPoint enterPoint,
            Action<List<DocumentNode>> deleteNodeAction)
        {
            this.nodes = nodes;
            this.enterPoint = enterPoint;
            this.operationResPopup = operationResPopup;
            this.deleteNodeAction = deleteNodeAction;
        }

        /// <summary>
        /// Returns false when the user declines and true once the delete callback has run.
        /// </summary>
        public async Task<bool> Run()
        {
            // Each pooled collection is written to a field and goes back to the pool when Run
            // ends, after the awaited popup has closed, so the helper methods must only run inside
            // Run.
            using var _ = CollectionPool<List<DocumentNode>, DocumentNode>.Get(out nodesToDelete);
            using var __ = CollectionPool<HashSet<string>, string>.Get(out willDeleteFromFolders);
            using var ___ = CollectionPool<HashSet<string>, string>.Get(out cannotDeleteFromFolders);
            
            // The builder is given the total node count, including nodes that will later fail the
            // rights check.
            stats = new StatisticController.StatsDeleteBuilder(nodes.Count, enterPoint);
            
            if (await ShowPopupAndWaitDecision() == false)
            {
                stats.Cancel();
                return false;
            }

            // The callback gets only the permitted nodes; refused nodes stay where they are.
            deleteNodeAction?.Invoke(nodesToDelete);
            OperationNotification.Instance.ShowInfo(GetNotificationCaption());
            
            stats.Finish();
            return true;
        }
        
        /// <summary>
        /// Every node appears in the popup, marked as success or with a localized reason, and every
        /// refusal adds one rights error to the statistics.
        /// </summary>
        private Task<bool> ShowPopupAndWaitDecision()
        {
            using var _ = CollectionPool<List<OperationResultsPopup.ResultItem>, OperationResultsPopup.ResultItem>.Get(out var resultsItems );
            
            int successSheetsCount = 0;
            int successFoldersCount = 0;
            int failSheetsCount = 0;
            int failFoldersCount = 0;
            
            foreach (var n in nodes)
            {
                // A folder passes only if it and all its children allow deletion, so one protected
                // child puts the whole folder in the fail group.
                if (n.HasRightsForOperationWithSelfAndChildren(SheetsHelper.eSheetActions.DELETE))
                {
                    addSuccess(n);
                    nodesToDelete.Add(n);

                    // Root-level nodes have no parent and add no name, so if every success node is
                    // at the root, the success heading is null.
                    if (n.Parent != null)
                    {
                        willDeleteFromFolders.Add(n.Parent.Name);
                    }
                }
                else
                {
                    addFail(n);
                    
                    if (n.Parent != null)
                    {
                        cannotDeleteFromFolders.Add(n.Parent.Name);
                    }
                    
                    stats.AddError(StatisticController.ExportErrors.Rights);
                }
            }

            // Local helpers update the counters captured from the enclosing method and add the
            // matching popup row.
            void addSuccess(DocumentNode node)
            {
                if (node.IsFolder) successFoldersCount++;
                else successSheetsCount++;
                resultsItems.Add(new OperationResultsPopup.ResultItem(node.GetSprite(), node.GetNameAndDescription(), true));
            }

            void addFail(DocumentNode node)
            {
                string reason;
                if (node.IsFolder)
                {
                    failFoldersCount++;
                    reason = "DocumentsGallery.Delete.HasntRights.Folder".LocalizeString();
                }
                else
                {
                    failSheetsCount++;
                    reason = "DocumentsGallery.Delete.HasntRights.Sheet".LocalizeString();
                }
                resultsItems.Add(new OperationResultsPopup.ResultItem(node.GetSprite(), node.GetNameAndDescription(), reason));

            }

            deletedSheets = successSheetsCount;
            deletedFolders = successFoldersCount;

            string applyButtonText = "Delete".LocalizeString();
            string successTitle = GetGroupTitle(successFoldersCount, successSheetsCount, true, willDeleteFromFolders);
            string failTitle = GetGroupTitle(failFoldersCount, failSheetsCount, false, cannotDeleteFromFolders);
            OperationResultsPopup.Config cfg = new ()
            {
                Title = "DocumentsGallery.DeleteSheetsAndFolders".LocalizeString(),
                ApplyButtonText = applyButtonText,
                SuccessGroupName = successTitle,
                FailGroupName = failTitle,
                Items = resultsItems
            };

            return operationResPopup.OpenAsTask(cfg);

        }
        
        /// <summary>
        /// Builds a localization key from the success flag, the kind of items and the number of
        /// source folders, then formats it. For example, 2 folders and 3 sheets from one parent "A"
        /// with success true gives key
        /// DocumentsGallery.Delete.Success.SheetsAndFolders.FromOneFolder, formatted with (3, "A",
        /// 2).
        /// </summary>
        private string GetGroupTitle(int folders, int files, bool success, HashSet<string> movedFromFolders)
        {
            // Returns null when the group is empty, and also when no parent names were gathered.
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

            // With one source folder its name is passed; with several, only their count is passed.
            // For example, 1 sheet from two folders formats with (1, "2").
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

            var neededString = $"DocumentsGallery.Delete.{finishPart}.{property}.{middlePart}".LocalizeString();

            // Argument order matches the key chosen above: sheets count first, then the source,
            // then the folder count when folders are present.
            return (folders, files) switch
            {
                (0, > 0) => neededString.FormatString(files, fromString),
                (> 0, 0) => neededString.FormatString(folders, fromString),
                (> 0, > 0) => neededString.FormatString(files, fromString, folders),
                _ => neededString.FormatString(files, fromString, folders)
            };
        }

        /// <summary>
        /// Mixed deletions get one combined caption; otherwise singular or plural folder wording
        /// wins, then sheet wording. For example, 2 folders and 0 sheets gives FoldersDeleted, and
        /// 0 of both gives an empty string.
        /// </summary>
        private string GetNotificationCaption()
        {

            return (deletedFolders > 0, deletedSheets > 0) switch
            {
                (true, true) => "DocumentsGallery.Notification.SheetsAndFoldersDeleted".LocalizeString(),
                _ => deletedFolders switch
                {
                    1 => "DocumentsGallery.Notification.FolderDeleted".LocalizeString(),
                    > 1 => "DocumentsGallery.Notification.FoldersDeleted".LocalizeString(),
                    _ => deletedSheets switch
                    {
                        1 => "DocumentsGallery.Notification.SheetDeleted".LocalizeString(),
                        > 1 => "DocumentsGallery.Notification.SheetsDeleted".LocalizeString(),
                        _ => string.Empty
                    }
                }
            };
        }
    }
}
