/*
 * Describes one download step for an issue's export and runs, in a fixed order, every step that
 * issue still needs. execute first syncs comments if the requested order lags behind, then fetches
 * snapshots, visual operations, document links, attachment files and diff snapshots that the cache
 * does not already hold, each through runOperation on a private unbounded channel. Any step that
 * returns false stops the method at once, and so does downloadCopyMarkedImages returning true.
 * Only when all steps finish does it post an End item for the issue to hostQueue.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon.lib;

namespace vim {
	public partial class MarkerAPI {

		public partial class TaskExportFile {
			
			public class Operation {

				/// <summary>
				/// Values run SyncComments = 0 to VisualOperations = 6; the aliases share those
				/// numbers, and UploadSnapshots = 7, UploadAttachments = 8, CHECK_AVAILABILITY = 9,
				/// UPLOAD = 10.
				/// </summary>
				public enum Code : Int32 {
					SyncComments,
					Snapshot,
					SnapshotSmall,
					CDELink,
					Attachment,
					AttachmentSmall,
					VisualOperations,
					// Names the 047 skip prompts use; the first four are the download steps above.
					DownloadComments = SyncComments,
					DownloadSnapshots = Snapshot,
					DownloadDocumentAttachment = CDELink,
					DownloadAttachments = Attachment,
					UploadSnapshots = VisualOperations + 1,
					UploadAttachments,
					CHECK_AVAILABILITY,
					UPLOAD
				};

				public Code code;
				public Marker marker;

				/// <summary>
				/// comment is set for attachment and diff steps and cde_link for document-link
				/// steps; other steps leave them null.
				/// </summary>
				public Marker.Comment		comment;
				public Marker.CDELink		cde_link;

			}
			
			internal async Task	execute(AppOp.Context ctx, Marker m, System.Threading.Channels.Channel<QueueItem> hostQueue) {
				var queue = System.Threading.Channels.Channel.CreateUnbounded<QueueItem>();
				// Comments are synced only when the last requested order is behind the issue's
				// current order.
				if (m.LastRequestOrderComments < m.LastOrderComments) {
					if(!await runOperation(ctx, hostQueue, queue, new MarkerAPI.TaskExportFile.Operation {marker = m, code=Operation.Code.SyncComments})) return;
				}
				// Files are skipped for issues in a done category when the settings say not to
				// load closed-issue content; with no settings, nothing is skipped.
				bool skip_files = false;
				if (loadFullCacheSettings != null) {
					if(!loadFullCacheSettings.LoadClosedIssuesContent && Marker.api.Custom.IsCategoryDone(m)) skip_files = true;
				}

				// Each file is checked in the cache first and downloaded only when missing; the
				// small snapshot is tried before the original.
				if (!skip_files && m.snapshot != null && !string.IsNullOrEmpty(m.snapshot.Links.Small) && !string.IsNullOrEmpty(m.snapshot.Filename)) {
					string path;
					if (!api.getCache().GetSnapshotFile(m, true, out path)) if (!await runOperation(ctx, hostQueue, queue,
							new MarkerAPI.TaskExportFile.Operation {marker = m, code=Operation.Code.SnapshotSmall})) return;
				}
				if (!skip_files && m.snapshot != null && !string.IsNullOrEmpty(m.snapshot.Links.Original) && !string.IsNullOrEmpty(m.snapshot.Filename)) {
					string path;
					if (!api.getCache().GetSnapshotFile(m, false, out path)) if (!await runOperation(ctx, hostQueue, queue,
							new MarkerAPI.TaskExportFile.Operation {marker = m, code=Operation.Code.Snapshot})) return;
				}
				if (!skip_files && m.visual_operations != null && !string.IsNullOrEmpty(m.visual_operations.file_name)) {
					string path;
					if (!api.getCache().GetVOFile(m, m.visual_operations, out path)) if (!await runOperation(ctx, hostQueue, queue,
						new MarkerAPI.TaskExportFile.Operation {marker = m, code=Operation.Code.VisualOperations})) return;
				}
				#region cde_link_for_field
				// Document links are fetched only in full-cache mode and only when the filter is
				// not None. With the CurrentIssues filter, issues in a done category are left out.
				if (!skip_files && loadFullCache && loadFullCacheSettings != null && loadFullCacheSettings.cde.IssueFilter != (int)LoadFullCahceAndGCSettings.CDE.IssueFilterEnum.None) {
					bool load_content = true;
					// With the CurrentIssues filter, links are fetched only for issues not in a
					// done category; any other filter value except None fetches them for all.
					if (loadFullCacheSettings.cde.IssueFilter == (int)LoadFullCahceAndGCSettings.CDE.IssueFilterEnum.CurrentIssues) load_content = !Marker.api.Custom.IsCategoryDone(m);
					if (load_content) {
						var links = m.GetCDELinksForDownloadForField();
						if(links!=null) {
							foreach (var item in links) {
								if (!await runOperation(ctx, hostQueue, queue,
										new MarkerAPI.TaskExportFile.Operation {
											marker = m,
											code=Operation.Code.CDELink,
											cde_link = item
										})) return;
							}
						}
					}
				}
				#endregion //cde_link_for_field
				#region comments
				if (!skip_files) {
					var comments = api.GetOrderComments(m);
					if (comments != null && comments.Count > 0) {
						// The loop walks a copy of the comment list, not the list GetOrderComments
						// returned.
						var li = new List<Marker.Comment>(comments);
						for(int n=0;n < li.Count; ++n) {
							var c = li[n];
							if (c is Marker.BaseAttachmentComment) {
								var ac = c as Marker.BaseAttachmentComment;
								if (!string.IsNullOrEmpty(ac.Links.Small) && !string.IsNullOrEmpty(ac.Filename)) {
									string path;
									if (!api.getCache().GetAttachmentFile(m, ac, true, out path)) if (!await runOperation(ctx, hostQueue, queue,
										new MarkerAPI.TaskExportFile.Operation {marker = m, code=Operation.Code.AttachmentSmall, comment = c})) return;
								}
								if (!string.IsNullOrEmpty(ac.Links.Original) && !string.IsNullOrEmpty(ac.Filename)) {
									string path;
									if (!api.getCache().GetAttachmentFile(m, ac, false, out path)) if (!await runOperation(ctx, hostQueue, queue,
										new MarkerAPI.TaskExportFile.Operation {marker = m, code=Operation.Code.Attachment, comment = c})) return;
								}
								// Attachment comments end here, so the diff check below is not
								// reached for them.
								continue;
							}
							if( c is Marker.DiffComment) {
								var dc = c as Marker.DiffComment;
								// Diff snapshots need only a filename here, not the link checks
								// used above, and both sizes are fetched.
								if (dc.Prev!=null && dc.Prev.snapshot!=null && !string.IsNullOrEmpty(dc.Prev.snapshot.Filename)) {
									string path;
									if (!api.getCache().GetSnapshotFile(m, dc.Prev.snapshot, true, out path)) if (!await runOperation(ctx, hostQueue, queue,
										new MarkerAPI.TaskExportFile.Operation {marker = m, code=Operation.Code.SnapshotSmall, comment = c})) return;
									if (!api.getCache().GetSnapshotFile(m, dc.Prev.snapshot, false, out path)) if (!await runOperation(ctx, hostQueue, queue,
										new MarkerAPI.TaskExportFile.Operation {marker = m, code=Operation.Code.Snapshot, comment = c})) return;
								}
								if (dc.Prev != null && dc.Prev.visual_operations!=null && !string.IsNullOrEmpty(dc.Prev.visual_operations.file_name)) {
									string path;
									if (!api.getCache().GetVOFile(m, dc.Prev.visual_operations, out path)) if (!await runOperation(ctx, hostQueue, queue,
										new MarkerAPI.TaskExportFile.Operation {marker = m, code=Operation.Code.VisualOperations, comment = c})) return;
								}
							}
						}
					}

					// Here true means stop, the opposite of runOperation's result.
					if (await downloadCopyMarkedImages(ctx, hostQueue, queue, m)) return;
				}
				#endregion //comments

				// The End item carries only the marker and an Ok result; early returns above never
				// post it.
				await hostQueue.Writer.WriteAsync(new QueueItem {
						op=QueueItem.Op.End,
						operation=new MarkerAPI.TaskExportFile.Operation {marker = m}, 
						resInfo=amazon.lib.ResultInfo.Ok});
			}
		
		
		}



	}


}
