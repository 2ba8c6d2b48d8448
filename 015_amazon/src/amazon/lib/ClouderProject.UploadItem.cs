// Written for the build: the second half of ClouderProject.HeaderAndUpload's nested UploadContext.Item (its State, ContentPath,
// constructor, Init, AddEquals, Compress, resInfo) and UploadContext.workLoop, which ClouderProject.HeaderAndUpload calls and
// the tree declares nowhere. Worked out from the callers in ClouderProject.HeaderAndUpload (fillItems, initStates, DoAsync,
// CommitUploaded, Item.Commit/StartUpload/StartCompress) and the download side in ClouderProject.ImportExport (cloud_flags
// compression bits, cloud_hash of the stored bytes, CloudContent rows keyed by the lower-cased cloud path).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using vim;
using ralveto;
using ralveto.db;
using ItemLocation = vim.ItemLocation;

namespace amazon.lib
{
	internal partial class ClouderProject
	{
		private partial class UploadContext
		{
			/// <summary>
			/// Starts compressions and uploads until every item is uploaded: at most maxUploadTasks run at
			/// once and, beyond minUploadTasks, no more than maxUploadQueueSize bytes are in flight. A failed
			/// upload is retried up to maxUploadAttemps times; the first error that stays ends the loop.
			/// </summary>
			private async Task<ResultInfo> workLoop(int countCompress)
			{
				int compressCounter = 0;
				while (true)
				{
					if (ctx.CancellationToken.IsCancellationRequested)
						return ResultInfo.UserCancel;

					int running = 0;
					long inFlight = 0;
					bool pending = false;
					foreach (var it in items)
					{
						switch (it.state)
						{
							case Item.State.Compressed:
								if (!it.resInfo.IsOk)
									return it.resInfo;
								it.state = Item.State.ReadyForUpload;
								pending = true;
								break;
							case Item.State.Uploaded:
								if (!it.resInfo.IsOk && !it.resInfo.IsUserCancel && it.attempCount + 1 < maxUploadAttemps)
								{
									it.attempCount++;
									it.state = Item.State.ReadyForUpload;
									pending = true;
								}
								else if (!it.resInfo.IsOk)
									return it.resInfo;
								break;
							case Item.State.Compressing:
							case Item.State.Uploading:
								running++;
								inFlight += it.contentPath.loc.size;
								pending = true;
								break;
							case Item.State.ReadyForCompress:
							case Item.State.ReadyForUpload:
								pending = true;
								break;
						}
					}
					if (!pending)
						return ResultInfo.Ok;

					foreach (var it in items)
					{
						if (running >= maxUploadTasks)
							break;
						if (it.state != Item.State.ReadyForCompress && it.state != Item.State.ReadyForUpload)
							continue;
						if (running >= minUploadTasks && inFlight + it.contentPath.loc.size > maxUploadQueueSize)
							continue;
						running++;
						inFlight += it.contentPath.loc.size;
						if (it.state == Item.State.ReadyForCompress)
							it.StartCompress(compressCounter++);
						else
							it.StartUpload();
					}
					await Task.Delay(50).ConfigureAwait(false);
				}
			}

			private partial class Item
			{
				public enum State
				{
					ReadyForCompress,
					Compressing,
					Compressed,
					ReadyForUpload,
					Uploading,
					Uploaded,
					// the cloud already holds this path's bytes (CloudContent row): committed without an upload
					OldUploaded,
				}

				/// <summary>One location of a content: where it lies locally, its cloud path and the file that is sent.</summary>
				public class ContentPath
				{
					public readonly Project.IContent content;
					public readonly int index;
					public readonly ItemLocation loc;
					public readonly string LocalPath;
					public readonly string CloudPath;
					// the local file itself, or its compressed copy when the location asks for compression
					public string UploadPath;

					public ContentPath(Project.IContent content, int index, ProjectRev branch)
					{
						this.content = content;
						this.index = index;
						loc = content.GetLocation(index);
						LocalPath = content.FullLocalPathByIndex(index, branch.branch_folder);
						CloudPath = content.CloudPathByIndex(index);
						UploadPath = LocalPath;
					}
				}

				public ResultInfo resInfo = ResultInfo.Ok;

				public Item(UploadContext context, ContentPath contentPath)
				{
					this.context = context;
					this.contentPath = contentPath;
				}

				public void AddEquals(ContentPath path)
				{
					equalsPaths ??= new List<ContentPath>();
					equalsPaths.Add(path);
				}

				/// <summary>
				/// Sets the local size and hash and picks the state: OldUploaded when the cloud already holds the
				/// path's bytes, ReadyForCompress when the location asks for a compression method, else
				/// ReadyForUpload (stored bytes = local bytes).
				/// </summary>
				public ResultInfo Init()
				{
					try
					{
						var loc = contentPath.loc;
						if (loc.size == 0 || loc.hash == 0)
						{
							loc.size = new FileInfo(contentPath.LocalPath).Length;
							loc.hash = Hash.file(contentPath.LocalPath);
						}

						var fingerprint = (long)vim.Hash.Long(contentPath.CloudPath.ToLowerInvariant(), 0);
						CloudContent cloudContent = null;
						context.project.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
						{
							cloudContent = dbc.Table<CloudContent>().Where(row => row.hash == fingerprint).FirstOrDefault();
							return ResultInfo.Ok;
						});
						if (cloudContent?.location != null)
						{
							var cloudLoc = ItemLocation.Deserialize(cloudContent.location);
							if (cloudLoc.hash == loc.hash && cloudLoc.size == loc.size)
							{
								loc.file_name = cloudLoc.file_name;
								loc.cloud_flags = cloudLoc.cloud_flags;
								loc.cloud_hash = cloudLoc.cloud_hash;
								loc.cloud_size = cloudLoc.cloud_size;
								state = State.OldUploaded;
								return ResultInfo.Ok;
							}
						}

						if ((loc.cloud_flags & (int)ItemLocation.Flags.COMPRESS_MASK) != 0)
						{
							state = State.ReadyForCompress;
						}
						else
						{
							loc.cloud_hash = loc.hash;
							loc.cloud_size = loc.size;
							state = State.ReadyForUpload;
						}
						return ResultInfo.Ok;
					}
					catch (Exception ex)
					{
						return ResultInfo.FromException(ex);
					}
				}

				/// <summary>
				/// Compresses the local file next to it (LZMA2 or DEFLATE, after the location's compression bits)
				/// and takes the compressed file's size and hash as the cloud ones; CommitUploaded deletes it.
				/// </summary>
				ResultInfo Compress(int counter)
				{
					var loc = contentPath.loc;
					var compressedPath = contentPath.LocalPath + "_upl" + counter + "_";
					try
					{
						if ((loc.cloud_flags & (int)ItemLocation.Flags.COMPRESS_MASK) == (int)ItemLocation.Flags.LZMA2)
						{
							var res = LZMA.Lzma2Compress(contentPath.LocalPath, compressedPath, LZMA2Progress);
							if (!res.IsOk)
								return context.ctx.CancellationToken.IsCancellationRequested ? ResultInfo.UserCancel : res;
						}
						else
						{
							using (var src = File.OpenRead(contentPath.LocalPath))
							using (var dest = File.Create(compressedPath))
							using (var deflate = new System.IO.Compression.DeflateStream(dest, System.IO.Compression.CompressionLevel.Optimal))
								src.CopyTo(deflate);
						}
						loc.cloud_size = new FileInfo(compressedPath).Length;
						loc.cloud_hash = Hash.file(compressedPath);
						contentPath.UploadPath = compressedPath;
						return ResultInfo.Ok;
					}
					catch (Exception ex)
					{
						try { File.Delete(compressedPath); } catch { }
						return ResultInfo.FromException(ex);
					}
				}
			}
		}
	}
}
