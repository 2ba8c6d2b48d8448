/*
 * Brings a cloud project's offline-flagged ("mao") folders and files up to date by downloading the
 * files. It registers the project's top folders as roots, then reads the flagged folder and item
 * ids from the local cache. It walks each flagged entry up its parent chain until it reaches a
 * root; entries that never reach one have their flag cleared. The reachable files are then
 * downloaded in parallel, with every progress, cancel and completion event posted to one
 * BlockingCollection and handled in order by a single loop. root_folder_ids, processed_folders,
 * mao_files and task_res are shared across these phases, so root registration must come before the
 * walks.
 */
using System;
using static System.Math;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Web;
using System.Threading.Tasks;
using ralveto;
using SQLite;
using Sentry;
using forgeFolderInfo = ralveto.Project.CDEsCache.forgeFolderInfo;
using forgeItemInfo = ralveto.Project.CDEsCache.forgeItemInfo;


namespace amazon.lib
{
	public partial class Forge
	{
		public partial class TaskDownloadFilesMAO
		{
			/// <summary>
			/// Each network step repeats its call while check or checkAndRegister returns Retry.
			/// Skip moves on, and Exit returns task_res as it stands. The requestSkip delegate is
			/// stored for requestSkipAsync when a download fails.
			/// </summary>
			public async Task<Res> DoAsync(ralveto.Project _project, Action<ralveto.Project, string, string, ItemInfo, VersionInfo, ResultInfo, Action<bool?>> _requestSkip, ProgressAsyncInterface _progress)
			{
				project = _project;
				requestSkip = _requestSkip;
				progress = _progress;

				// Local or missing projects have nothing to fetch from the cloud, so the task
				// answers NotCloudProject.
				if(project == null || project.IsLocal)
				{
					doAnswer(new ResultInfo(Result.NotCloudProject, "Not cloud project"));
					return task_res;
				}

				if(project.IsDisposed)
				{
					doAnswer(new ResultInfo(Result.NotCloudProject, "Project disposed"));
					return task_res; 
				}

				// Without a forge link there is nothing to sync, so progress is reported complete
				// and the answer is Ok.
				if(project.Params.ExternalLinks.forge == null)
				{
					_progress?.set(1.0f);
					doAnswer(new ResultInfo(Result.Ok));
					return task_res;
				}

				var project_id = projectId(project);
				if(string.IsNullOrEmpty(project_id))
				{
					doAnswer(new ResultInfo(Result.Ok));
					return task_res;
				}

				// A Skip on the top-folder listing ends the task with Ok, since no roots can be
				// known.
				TaskTopFolders.Res task_top = default;
				ResCheck res_check = ResCheck.Retry;
				while(res_check == ResCheck.Retry)
					res_check = await check(task_top = await new TaskTopFolders().DoAsync(project, null, project_id, false));
				if(res_check == ResCheck.Skip)
				{
					doAnswer(ResultInfo.Ok);
					return task_res;
				}
				if(res_check == ResCheck.Exit)
					return task_res;
				// Duplicate top-folder ids are ignored so each root is registered and processed
				// once.
				foreach(var top_folder in task_top.topFolders.folders)
				{
					if(root_folder_ids.ContainsKey(top_folder.id))
						continue;
					root_folder_ids.Add(top_folder.id, top_folder);
					var res = ResCheck.Retry;
					while(res == ResCheck.Retry)
						res = await checkAndRegister(top_folder.id, await new TaskFolderInfo().DoAsync(project, project_id, top_folder.id, processed_folders.Contains(top_folder.id)));
					if(res == ResCheck.Exit)
						return task_res;
				}

				// Roots are processed with the second argument true; folders queued further down
				// use false.
				if(root_folder_ids.Count > 0)
					foreach(var kp in root_folder_ids)
					{
						if(!await processMAOFolderAsync(kp.Key, true))
							return task_res;
					}

				if(!checkProgress(0.0f))
					return task_res;

				if(project.IsDisposed)
				{
					doAnswer(new ResultInfo(Result.ProjectDisposed, "Project disposed"));
					return task_res;
				}

				var cde_cache = project.cdesCache;
				List<forgeFolderInfo> mao_folder_ids = null;
				// Only folder_id is copied out of each row, which is all the walk below needs.
				var res_transaction_rollback = cde_cache.try_transaction_rollback((SQLite.SQLiteConnection sql)=>
				{
					mao_folder_ids = new List<forgeFolderInfo>();
					// The folders of the project flagged available offline (Forge.DownloadsAndMAO's mao flag).
					var table_mao = sql.Table<forgeFolderInfo>();
					var query = table_mao.Where(v => v.project_id == project_id && v.mao);
					foreach(var v in query.ToList().Select(v => new forgeFolderInfo { folder_id = v.folder_id }))
					{
						mao_folder_ids.Add(v);
					}
					return ResultInfo.Ok;
				});

				if(!res_transaction_rollback.IsOk)
				{
					doAnswer(res_transaction_rollback);
					return task_res; 
				}

				TaskFolderInfo.Res task_top_info = default;
				if(mao_folder_ids != null && mao_folder_ids.Count > 0)
				{
					// Collects flagged folders whose ancestor chain reaches a root; as a set, a
					// folder listed twice is processed once.
					var queue = new HashSet<string>();
					foreach(var mao_folder in mao_folder_ids)
					{
						res_check = ResCheck.Retry;
						while(res_check == ResCheck.Retry)
							res_check = await checkAndRegister(mao_folder.folder_id, task_top_info = await new TaskFolderInfo().DoAsync(project, project_id, mao_folder.folder_id, processed_folders.Contains(mao_folder.folder_id)));
						if(res_check == ResCheck.Exit)
							return task_res;

						// When the folder's lookup is skipped, the mao flag is cleared only if
						// IsSkipCleanMAO accepts the result.
						if(res_check == ResCheck.Skip)
						{
							if(IsSkipCleanMAO(task_top_info.resInfo))
								SetMAO(project, new () { mao_folder.folder_id } , null, false);
							continue;
						}

						var folder = task_top_info.folder.folder;
						// Climbs one parent per pass, fetching each parent's info, until a root, a
						// missing id, an already queued folder or a skipped lookup stops it.
						while(true)
						{
							if(queue.Contains(folder.id))
								break;

							// A null id means the chain ended without reaching a root, so the
							// flagged folder is unflagged.
							if(folder.id == null)
							{
								SetMAO(project, new () { mao_folder.folder_id } , null, false);
								break;
							}

							if(root_folder_ids.ContainsKey(folder.id))
							{
								queue.Add(mao_folder.folder_id);
								break;
							}

							// A Skip while climbing leaves the flagged folder neither queued nor
							// unflagged.
							res_check = ResCheck.Retry;
							while(res_check == ResCheck.Retry)
								res_check = await checkAndRegister(folder.parent_folder_id, task_top_info = await new TaskFolderInfo().DoAsync(project, project_id, folder.parent_folder_id, processed_folders.Contains(folder.parent_folder_id)));
							if(res_check == ResCheck.Exit)
								return task_res;
							if(res_check == ResCheck.Skip)
								break;
							folder = task_top_info.folder.folder;
						}
					}
					if(queue.Count > 0)
						foreach(var in_folder_id in queue)
						{
							if(!(await processMAOFolderAsync(in_folder_id, false)))
								return task_res;
						}
				}

				if(!checkProgress(0.05f))
					return task_res;

				if(project.IsDisposed)
				{
					doAnswer(new ResultInfo(Result.ProjectDisposed, "Project disposed"));
					return task_res;
				}

				// Same cache read as for folders, now for flagged items, keeping only item_id.
				List<forgeItemInfo> mao_file_ids = null;
				var res_transaction_rollback_final = cde_cache.try_transaction_rollback((SQLite.SQLiteConnection sql)=>
				{
					mao_file_ids = new List<forgeItemInfo>();
					var table_mao = sql.Table<forgeItemInfo>();
					var query = table_mao.Where(v => v.project_id == project_id && v.mao);
					foreach(var v in query.ToList().Select(v => new forgeItemInfo { item_id = v.item_id }))
					{
						mao_file_ids.Add(v);
					}

					return ResultInfo.Ok;
				});

				if(!res_transaction_rollback_final.IsOk)
				{
					doAnswer(res_transaction_rollback_final);
					return task_res; 
				}

				if(mao_file_ids != null)
				{
					TaskItemInfo.Res task_item_info = default;
					foreach(var mao_file in mao_file_ids)
					{
						// Files already collected in mao_files are not looked up again.
						if(mao_files.ContainsKey(mao_file.item_id))
							continue;
						task_item_info = default;
						res_check = ResCheck.Retry;
						while(res_check == ResCheck.Retry)
							res_check = await check(mao_file.item_id, task_item_info = await new TaskItemInfo().DoAsync(project, project_id, mao_file.item_id, false));
						if(res_check == ResCheck.Exit)
							return task_res;
						if(res_check == ResCheck.Skip)
						{
							if(IsSkipCleanMAO(task_item_info.resInfo))
								SetMAO(project, null, new () { mao_file.item_id } , false);
							continue;
						}

						// Item walks start from the parent folder; a file joins mao_files only
						// when some ancestor is a root.
						var parent_folder_id = task_item_info.item.item.parent_folder_id;
						while(true)
						{
							// A null parent means no root was reached, so the item's flag is
							// cleared.
							if(parent_folder_id == null)
							{
								SetMAO(project, null, new () { mao_file.item_id } , false);
								break;
							}

							if(root_folder_ids.ContainsKey(parent_folder_id))
							{
								mao_files.Add(mao_file.item_id, task_item_info.item.item);
								break;
							}

							res_check = ResCheck.Retry;
							while(res_check == ResCheck.Retry)
								res_check = await checkAndRegister(parent_folder_id, task_top_info = await new TaskFolderInfo().DoAsync(project, project_id, parent_folder_id, processed_folders.Contains(parent_folder_id)));
							if(res_check == ResCheck.Exit)
								return task_res;
							if(res_check == ResCheck.Skip)
								break;
							parent_folder_id = task_top_info.folder.folder.parent_folder_id;
						}
					}
				}

				if(!checkProgress(0.05f))
					return task_res;

				task_res = new Res { resInfo = ResultInfo.Ok };

				// With no reachable files the task ends Ok without starting any download.
				if(mao_files.Count <= 0)
				{
					doAnswer(task_res.resInfo);
					return task_res;
				}

				// The downloads share 90% of the bar. With 3 files total_ratio is 0.3, so per-file
				// progress of 0.5, 1.0 and 0 gives 1.5 × 0.3 + 0.1 = 0.55.
				int files_total = mao_files.Count;
				float total_ratio = 0.9f / files_total;
				var list = new List<ListItem>(files_total);
				using(var queue = new BlockingCollection<QueueItem>())
				{
					// A user cancel is queued like any other event, so the loop below handles it
					// in order.
					progress?.AddCancelRequestListener(()=>{queue.Add(new QueueItem { op = QueueItem.Op.UserCancel } ); } );
					int file_indx = 0;
					foreach(var kp in mao_files)
					{
						// indx is copied per pass so each progress callback reports its own list
						// position.
						var indx = file_indx;
						list.Add(new ListItem
						{
							file = kp.Value,
							progress = new ProgressAsync((p)=>queue.Add( new QueueItem { progress = p, indx = indx, op = QueueItem.Op.Progress } ))
						});
						file_indx++;
					}
					for(int i = 0; i < list.Count; i++)
					{
						var id = i;
						var item = list[id];
						// Files without a version cannot be requested and are marked ended with Ok
						// at once.
						if(item.file.version == null)
						{
							queue.Add(new QueueItem { op = QueueItem.Op.End, indx = id, resInfo = ResultInfo.Ok });
							continue;
						}
						// A null url means failure; a UserCancel result is turned into Cancelled
						// so no skip prompt is shown for it.
						RequestFileDownloadInt(project, project_id, item.file.version,
							(_project, res, url, data_ext)=>queue.Add(new QueueItem()
								{
									op = QueueItem.Op.End, indx = id,
									resInfo = url != null ? ResultInfo.Ok : res.res != Result.UserCancel ? res : new ResultInfo(Result.Cancelled),
									url = url, file_ext = data_ext
								}),
							ralveto.Project.CDELink.FileDownloadSrc.Task, progress: item.progress);
					}

					// The loop runs until every list entry is marked ended; Take blocks while no
					// event is waiting.
					bool to_end = true;
					while(to_end)
					{
						var queue_item = queue.Take();
						switch(queue_item.op)
						{
							case QueueItem.Op.Progress:
							{
								// Once the task has failed or been cancelled, progress events are
								// ignored.
								if(!task_res.resInfo.IsOk || progress == null)
									break;
								float sum = 0.0f;
								long current_full = 0;
								long total_full = 0;
								int op_local = 0;
								long current_local = 0;
								long total_local = 0;
								foreach(var item in list)
								{
									sum += item.progress.Get();
									// Only the last entry's operation code is passed on, while
									// byte counts are summed over all files.
									op_local = item.progress.GetOperation(out current_local, out total_local);
									current_full += current_local;
									total_full += total_local;
								}
								sum *= total_ratio;
								sum += 0.1f;
								// The overall bar is updated only when it would move by more than
								// 0.01.
								if(Abs(progress.Get() - sum) > 0.01f)
								{
									progress.setOperation(op_local, current_full, total_full);
									progress.set(sum);
								}
								break;
							}

							// The first cancel sets Cancelled and asks every download to stop;
							// later ones are ignored.
							case QueueItem.Op.UserCancel:
							{
								if(!task_res.resInfo.IsOk)
									break;
								task_res.resInfo = new ResultInfo(Result.Cancelled);
								foreach(var item in list)
									item.progress.CancelRequest();
								break;
							}

							case QueueItem.Op.End:
							{
								list[queue_item.indx].ended = true;
								if(queue_item.resInfo.IsOk)
									list[queue_item.indx].progress.set(1.0f);
								else
								{
									// On a non-cancel failure the caller decides: true skips the
									// file and counts it Ok, null restarts it, and false keeps the
									// failure.
									if(queue_item.resInfo.res != Result.Cancelled && requestSkip != null)
									{
										var skip_res = await requestSkipAsync(null, null, list[queue_item.indx].file, list[queue_item.indx].file.version, queue_item.resInfo);
										if(skip_res == true)
										{
											if(IsSkipCleanMAO(queue_item.resInfo))
												SetMAO(project, null, new () { list[queue_item.indx].file.id } , false);
											queue_item.resInfo = ResultInfo.Ok;
											list[queue_item.indx].progress.set(1.0f);
										}
										else if(skip_res == null)
										{
											// The retry marks the entry not ended and resets its
											// progress, so the loop waits for the new End event.
											var item_try_again = list[queue_item.indx];
											item_try_again.ended = false;
											item_try_again.progress.set(0.0f);
											item_try_again.progress.TaskEnded = false;
											RequestFileDownloadInt(project, project_id, item_try_again.file.version,
												(_project, res, url, data_ext)=>queue.Add(new QueueItem()
													{
														op = QueueItem.Op.End, indx = queue_item.indx,
														resInfo = url != null ? ResultInfo.Ok : res.res != Result.UserCancel ? res : new ResultInfo(Result.Cancelled),
														url = url, file_ext = data_ext
													}),
												ralveto.Project.CDELink.FileDownloadSrc.Task, progress: item_try_again.progress);
										}
									}
									// The first failure that stays ended becomes the task result
									// and cancels every other download.
									if(list[queue_item.indx].ended && task_res.resInfo.IsOk)
									{
										task_res.resInfo = queue_item.resInfo;
										if(!task_res.resInfo.IsOk)
											foreach(var item in list)
												item.progress.CancelRequest();
									}
								}
								// Ended entries are recounted after each End event, because a
								// retry can make an entry unfinished again.
								int end_count = 0;
								foreach(var end_item in list)
									if(end_item.ended)
										end_count++;
								if(end_count == list.Count)
									to_end = false;
								break;
							}
						}
					}
				}
				// The final answer is Ok, Cancelled, or the first failure that was not skipped.
				doAnswer(task_res.resInfo);
				return task_res;
			}
		}
	}
}
