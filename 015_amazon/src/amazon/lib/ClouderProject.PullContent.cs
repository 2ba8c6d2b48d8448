/*
 * Pulls remote revisions, contents, documents, document parts and their contents into the local
 * SQLite store, and undoes such a pull by revision number range. Each pull step deserializes a
 * JSON list and resolves foreign keys by uuid against rows that earlier steps inserted: revisions
 * before contents and documents, documents before document contents and parts, parts before part
 * contents. Rollbacks only touch revisions marked OnBranch, and update_rollback turns the
 * surviving branch revisions into Tail rows and raises maximum_revision. pullGetContentAsync
 * handles concurrent downloads: the first failure that is neither retried nor skipped is stored in
 * resInfoCommon and cancels every other download.
 */
using System;
using SQLite;
using System.Linq;
using ralveto;
using ralveto.db;
using System.Runtime.InteropServices;
using System.Threading;
using System.Data;
using System.Threading.Tasks;
using vim.AppOp;
using System.Text.Json;
using amazon.lib.db;
using System.Runtime.CompilerServices;

namespace amazon.lib
{
	partial class ClouderProject : Project
	{
		/// <summary>
		/// Downloads one content item, retrying until it succeeds, is skipped, or the whole pull is
		/// cancelled. The semaphore serializes failure handling, so only one failing task at a time
		/// asks pr_skip and writes resInfoCommon.
		/// </summary>
		async Task pullGetContentAsync(ClouderProject civ, RequestContentItem request)
		{
			// Each call gets its own child progress reporter; it stays null when pr_common is
			// null.
			var pr = pr_common?
				.CreateChild(scale)
				.SetCmdMask(cmdMask);

			for(; ; )
			{
				var (res, content) = await civ
					.RequestContentAsync(ctx, pr, request, true)
					.ConfigureAwait(false);

				if (!res.IsOk)
				{
					try {
						// If the wait throws, for example because another task already cancelled
						// ctx, the task just ends without recording anything.
						await semaphore.WaitAsync(ctx.CancellationToken)
						               .ConfigureAwait(false);
					} catch {
						return;
					}

					try
					{
						// Only the first unhandled failure is acted on. Once resInfoCommon holds
						// an error, later failures fall through to break.
						if(resInfoCommon.IsOk)
						{
							// Without a skip handler a failure is treated as Cancel.
							var skipEnum = SkipEnum.Cancel;
							if(pr_skip is not null)
								skipEnum = await pr_skip.RequestSkipContentAsync(civ, request.content, request.location, res)
								                        .ConfigureAwait(false);

							if(skipEnum is SkipEnum.Retry)
							{
								// Resets the reporter to zero before the retry. The finally block
								// still releases the semaphore when continue leaves the try.
								pr?.Report(default(ProgressReporterCmd)
								               .SetProgress(0)
								               .SetComplete(0));
								continue;
							}

							// A skipped item ends this task and leaves resInfoCommon and the token
							// source untouched.
							if (skipEnum is SkipEnum.Skip)
								return;
							
							// Cancel, and any value other than Retry or Skip, records this failure
							// and stops all other downloads sharing cancellationTokenSource.
							resInfoCommon = res;
							cancellationTokenSource.Cancel();
						}
					}
					finally
					{
						semaphore.Release();
					}
				}

				break;
			}
		}

		/// <summary>
		/// Returns true and rolls back when res failed or when ctx was cancelled. On cancellation
		/// res is overwritten with Canceled, so callers read the reason from res.
		/// </summary>
		bool rollback_if_failed(ref ResultInfo res, Context ctx)
		{
			if (!res.IsOk)
			{
				update_rollback();
				return true;
			}

			if (ctx.CancellationToken.IsCancellationRequested)
			{
				res = new ResultInfo(Result.Canceled, null, null);
				update_rollback();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Inserts every pulled revision as OnBranch inside one transaction.
		/// </summary>
		ResultInfo update_revisions_pull(JsonElement jsonElement)
		{
			return try_transaction_commit(
				dbc =>
				{
					var projectRevJsons = JsonSerializer.Deserialize(jsonElement, ListProjectRevJsonContext.Default.ListProjectRevJson);
					
					// The local OnHead revision is looked up once, before any insert, so the uuid
					// clash test below compares against the local row only.
					var localTail = dbc.Table<ProjectRev>().FirstOrDefault(rowR => rowR.branch_type == ProjectBranchType.OnHead);

					foreach (var jpr in projectRevJsons)
					{
						var revision = jpr.@get();

						revision.branch_type = ProjectBranchType.OnBranch;
						// If a pulled revision carries the same uuid as the local head, the local
						// head is given a fresh 32-hex-digit uuid, so later uuid lookups find only
						// the pulled row.
						if (localTail is not null && string.Equals(localTail.uuid, revision.uuid))
						{
							updateRevisionFields(dbc, localTail,
								rev =>
								{
									rev.uuid = Guid.NewGuid().ToString("N");
								});
						}

						dbc.Insert(revision);
					}

					return ResultInfo.Ok;
				});
		}

		/// <summary>
		/// Deletes OnBranch revisions numbered from to to inclusive. The content, document and part
		/// rollbacks find their revisions by these same rows, so they must run before this one.
		/// </summary>
		ResultInfo update_revisions_rollback(int from, int to)
		{
			return try_transaction_commit(
				dbc =>
				{
					var revs = dbc.Table<ProjectRev>().Where(row => row.number >= from && row.number <= to && row.branch_type == ProjectBranchType.OnBranch);

					if (revs is not null)
					{
						foreach (var p in revs)
							dbc.Delete<ProjectRev>(p.id);
					}
					return ResultInfo.Ok;
				});
		}

		ResultInfo update_contents_pull(JsonElement jsonElement)
		{
			// Needs the revisions already inserted: First throws when no revision has the given
			// uuid, and the exception leaves the lambda.
			return try_transaction_commit(dbc =>
			{
				var contentJsons = JsonSerializer.Deserialize(jsonElement, ListContentJsonContext.Default.ListContentJson);

				foreach (var contentJson in contentJsons)
				{
					var content = contentJson.get(out var body, out var bytes);
					var rev = dbc.Table<ProjectRev>()
								 .First(row => row.uuid == contentJson.revision_uuid);
					content.project_revision_id = rev.id;

					Insert(dbc, content, body, bytes);

					// Only items that carry bytes are registered as cloud content. Body-only items
					// are just stored.
					if (bytes is not null)
						registerCloudContent(dbc, createContent(content, bytes));
				}
				return ResultInfo.Ok;
			});
		}

		ResultInfo update_contents_rollback(int from, int to)
		{
			return try_transaction_commit(
				dbc =>
				{
					// Inclusive range; when from is greater than to nothing is deleted. Revision
					// numbers with no OnBranch row are skipped.
					for (int revNum = from; revNum <= to; revNum++)
					{
						var rev = dbc.Table<ProjectRev>()
									 .FirstOrDefault(row => row.number == revNum && row.branch_type == ProjectBranchType.OnBranch);
						if (rev is null)
							continue;

						var contents = dbc.Table<ralveto.db.Content>()
										  .Where(row => row.project_revision_id == rev.id);
						if (contents is null)
							continue;

						foreach (var c in contents)
							Project.Delete(dbc, c);
					}
					return ResultInfo.Ok;
				});
		}

		ResultInfo update_documents_pull(JsonElement jsonElement)
		{
			// Documents are linked to the revision that created them, so update_revisions_pull
			// must run first.
			return try_transaction_commit(dbc =>
			{
				var documentJsons = JsonSerializer.Deserialize(jsonElement, ListDocumentJsonContext.Default.ListDocumentJson);

				foreach (var documentJson in documentJsons)
				{
					var content = documentJson.get();
					var rev = dbc.Table<ProjectRev>()
								 .First(row => row.uuid == documentJson.revision_uuid);
					content.created_project_revision_id = rev.id;

					dbc.Insert(content);
				}
				return ResultInfo.Ok;
			});
		}

		ResultInfo update_documents_rollback(int from, int to)
		{
			return try_transaction_commit(
				dbc =>
				{
					// Removes documents whose creating revision is an OnBranch revision in the
					// inclusive range.
					for (int revNum = from; revNum <= to; revNum++)
					{
						var rev = dbc.Table<ProjectRev>()
									 .FirstOrDefault(row => row.number == revNum && row.branch_type == ProjectBranchType.OnBranch);
						if (rev is null)
							continue;

						var documents = dbc.Table<ralveto.db.Document>()
										   .Where(row => row.created_project_revision_id == rev.id);
						if (documents is null)
							continue;

						foreach (var doc in documents)
							dbc.Delete<ralveto.db.Document>(doc.id);
					}
					return ResultInfo.Ok;
				});
		}

		ResultInfo update_document_contents_pull(JsonElement jsonElement)
		{
			return try_transaction_commit(dbc =>
			{
				var documentContentJsons = JsonSerializer.Deserialize(jsonElement, ListDocumentContentJsonContext.Default.ListDocumentContentJson);

				foreach (var documentContentJson in documentContentJsons)
				{
					var content = documentContentJson.get(out var body, out var bytes);
					// Both the owning document and the revision must already exist; a missing uuid
					// makes First throw.
					var doc = dbc.Table<ralveto.db.Document>()
								 .First(row => row.uuid == documentContentJson.document_uuid);
					var rev = dbc.Table<ProjectRev>()
								 .First(row => row.uuid == documentContentJson.revision_uuid);
					content.document_id = doc.id;
					content.project_revision_id = rev.id;

					Insert(dbc, content, body, bytes);

					if (bytes is not null)
						registerCloudContent(dbc, createDocumentContent(content, doc.type, bytes));
				}
				return ResultInfo.Ok;
			});
		}

		ResultInfo update_document_contents_rollback(int from, int to)
		{
			return try_transaction_commit(
				dbc =>
				{
					for (int revNum = from; revNum <= to; revNum++)
					{
						var rev = dbc.Table<ProjectRev>()
									 .FirstOrDefault(row => row.number == revNum && row.branch_type == ProjectBranchType.OnBranch);
						if (rev is null)
							continue;

						var contents = dbc.Table<DocumentContent>()
										  .Where(row => row.project_revision_id == rev.id);
						if (contents is null)
							continue;

						foreach (var c in contents)
							Project.Delete(dbc, c);
					}
					return ResultInfo.Ok;
				});
		}

		/// <summary>
		/// Parts resolve their document and creating revision by uuid, so documents and revisions
		/// are pulled first.
		/// </summary>
		ResultInfo update_document_parts_pull(JsonElement jsonElement)
		{
			return try_transaction_commit(dbc =>
			{
				var partJsons = JsonSerializer.Deserialize(jsonElement, ListDocumentPartJsonContext.Default.ListDocumentPartJson);
				foreach (var partJson in partJsons)
				{
					var part = partJson.get();
					var doc = dbc.Table<ralveto.db.Document>()
								 .First(row => row.uuid == partJson.document_uuid);
					var rev = dbc.Table<ProjectRev>()
								 .First(row => row.uuid == partJson.revision_uuid);
					part.document_id = doc.id;
					part.created_project_revision_id = rev.id;

					dbc.Insert(part);
				}
				return ResultInfo.Ok;
			});
		}

		ResultInfo update_document_parts_rollback(int from, int to)
		{
			return try_transaction_commit(
				dbc =>
				{
					// Same per-revision inclusive walk as the other rollbacks, matching on the
					// creating revision id.
					for (int revNum = from; revNum <= to; revNum++)
					{
						var rev = dbc.Table<ProjectRev>()
									 .FirstOrDefault(row => row.number == revNum && row.branch_type == ProjectBranchType.OnBranch);
						if (rev is null)
							continue;

						var parts = dbc.Table<ralveto.db.DocumentPart>()
									   .Where(row => row.created_project_revision_id == rev.id);
						if (parts is null)
							continue;

						foreach (var p in parts)
							dbc.Delete<ralveto.db.DocumentPart>(p.id);
					}
					return ResultInfo.Ok;
				});
		}

		ResultInfo update_document_part_contents_pull(JsonElement jsonElement)
		{
			return try_transaction_commit(
				dbc =>
				{
					var partContentJsons = JsonSerializer.Deserialize(
						jsonElement, ListDocumentPartContentJsonContext.Default.ListDocumentPartContentJson);

					foreach (var partContentJson in partContentJsons)
					{
						var content = partContentJson.get(out var body, out var bytes);
						// Resolves the owning part by uuid, so update_document_parts_pull must run
						// before this.
						var part = dbc.Table<ralveto.db.DocumentPart>()
									  .First(row => row.uuid == partContentJson.document_part_uuid);
						var rev = dbc.Table<ProjectRev>()
									 .First(row => row.uuid == partContentJson.revision_uuid);
						content.document_part_id = part.id;
						content.project_revision_id = rev.id;

						Insert(dbc, content, body, bytes);

						if (bytes is not null)
							registerCloudContent(dbc, createDocumentPartContent(content, part.type, bytes));
					}

					return ResultInfo.Ok;
				});
		}

		ResultInfo update_document_part_contents_rollback(int from, int to)
		{
			return try_transaction_commit(
				dbc =>
				{
					for (int revNum = from; revNum <= to; revNum++)
					{
						var rev = dbc.Table<ProjectRev>()
									 .FirstOrDefault(row => row.number == revNum && row.branch_type == ProjectBranchType.OnBranch);
						if (rev is null)
							continue;

						// Selects part contents by the revision that holds them, not by the part.
						var contents = dbc.Table<DocumentPartContent>()
										  .Where(row => row.project_revision_id == rev.id);
						if (contents is null)
							continue;

						foreach (var c in contents)
							Project.Delete(dbc, c);
					}
					return ResultInfo.Ok;
				});
		}

		/// <summary>
		/// Keeps a pull: each OnBranch revision becomes Tail, and maximum_revision is raised to the
		/// highest number seen. Example: maximum 5 with branch revisions 6 and 7 gives
		/// newNumberOfRev 7 and greaterRev revision 7. If no branch number exceeds the maximum,
		/// greaterRev stays null and the same value is written back.
		/// </summary>
		ResultInfo update_rollback(SQLiteConnection dbc)
		{
			var newNumberOfRev = ParamAsInt(ProjectParamType.maximum_revision);

			var revs = dbc.Table<ProjectRev>()
						  .Where(row => row.branch_type == ProjectBranchType.OnBranch);

			ProjectRev greaterRev = null;
			foreach (var r in revs)
			{
				r.branch_type = ProjectBranchType.Tail;
				dbc.Update(r);

				if (newNumberOfRev < r.number)
				{
					newNumberOfRev = r.number;
					greaterRev = r;
				}
			}

			// The home viewpoint moves only when a newer revision arrived and the
			// pull_do_skip_home_point_change parameter is off.
			if (greaterRev is not null && !ParamAsBool(ProjectParamType.pull_do_skip_home_point_change))
			{
				// When the project is loaded at its head revision, the live home viewpoint is set,
				// but only if the new revision is not older than the current one.
				if (!Prj4_IsEmpty() && currentProjectRev.branch_type == ProjectBranchType.OnHead)
				{
					if (greaterRev.number >= currentProjectRev.number)
						HomeViewPointSet(greaterRev.home_viewpoint_uuid);
				}
				else
				{
					// Otherwise the stored OnHead row takes the new home viewpoint uuid, written
					// only when it differs.
					var headRev = dbc.Table<ProjectRev>().FirstOrDefault(row => row.branch_type == ProjectBranchType.OnHead);
					if (headRev is not null)
					{
						if (greaterRev.number >= headRev.number && greaterRev.home_viewpoint_uuid != headRev.home_viewpoint_uuid)
						{
							headRev.home_viewpoint_uuid = greaterRev.home_viewpoint_uuid;
							dbc.Update(headRev);
						}
					}
				}
			}

			return ParamSet(ProjectParamType.maximum_revision, newNumberOfRev);
		}
	}
}
