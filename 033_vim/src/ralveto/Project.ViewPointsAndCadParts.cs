/*
 * Loads, saves and syncs view point and CAD part records of a Project, and sets the source names
 * shown on sheets. Each content object keeps a deserialized location, and its responce property
 * writes that location back to bytes on read and parses it again on write, so the two stay in
 * step. Database writes run inside project.try_transaction_commit. View point payloads larger than
 * 512 bytes go through ViewPointContent.TrySaveToFile, which moves them into a local file. The
 * saved location then holds one item that refers to that file, and LoadRawData5 or
 * LoadRawData5Async read it back from index 0.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using amazon;
using amazon.lib;
using SQLite;
using vim;
using ralveto.db;

namespace ralveto
{
	public partial class Project
	{
		public partial class ViewPointContent : Content
		{
			/// <summary>
			/// Replaces the item at indx in memory, then writes the whole re-serialized location to
			/// the DocumentPartContent or DocumentContent row chosen by isPart and found by
			/// content_id. An out-of-range index returns false and writes nothing. The in-memory
			/// item stays replaced even when the commit reports an error.
			/// </summary>
			public override bool UpdateLocation(int indx, ItemLocation location)
			{
				int count = Pathes();
				if (indx < 0 || indx >= count)
					return false;

				this.location.items[indx] = location;

				var res = project.try_transaction_commit(dbc =>
				{
					// Reading responce re-serializes the current location, so resp.location
					// already holds the item just replaced.
					var resp = responce;
					if (isPart)
					{
						var content = dbc.Find<DocumentPartContent>(content_id);
						Update(dbc, content, resp.location);
					}
					else
					{
						var content = dbc.Find<DocumentContent>(content_id);
						Update(dbc, content, resp.location);
					}
					return ResultInfo.Ok;
				});

				return res.IsOk;
			}

			/// <summary>
			/// A null argument is compared as a null location; bytes that fail to deserialize are
			/// logged and count as not equal.
			/// </summary>
			public override bool IsLocalEquals(byte[] otherLocation)
			{
				ViewPointLocation loc = null;
				if (otherLocation != null)
				{
					try { loc = ViewPointLocation.Deserialize(otherLocation); }
					catch (Exception e)
					{
						Log.Write(e.ToString());
						return false;
					}
				}
				return ViewPointLocation.IsLocalEquals(location, loc);
			}

			public override long FilesSize
			{
				// Reports 0 until a location has been loaded.
				get { return location?.FilesSize ?? 0; }
			}

			#region responce

			public override Responce responce
			{
				get
				{
					// Overwrites the base responce bytes with a fresh serialization whenever a
					// location is loaded, so callers never see bytes older than the items.
					Responce r = base.responce;
					// синхронизировать location и его представление в responce - указанная багодать, хотя это и замусоривает память
					if (location != null)
						r.location = ViewPointLocation.SerializeToBytes(location);
					return r;
				}
				set
				{
					base.responce = value;
					// синхронизировать location и его представление в responce - указанная багодать, хотя это и замусоривает память
					if (value.location != null)
					{
						// Deserialization errors are not caught here and reach whoever assigned
						// responce.
						var l = ViewPointLocation.Deserialize(value.location);
						// Only format 1 is adopted; for any other format the field keeps its
						// previous value, which is null on a new instance.
						if (l.format == 1) // если у нас старый формат, то оставляем не инициализированный location и потом проверяем на null
							location = l;
					}
				}
			}

			#endregion
			
			/// <summary>
			/// Payloads of 512 bytes or less come back unchanged. Larger ones have their inline
			/// storage written to a file and come back as a location with one item pointing at that
			/// file. Any exception is logged and the input bytes are returned, and a null input
			/// returns null.
			/// </summary>
			public static byte[] TrySaveToFile(Project project, byte[] location)
			{
				var location4newPoints = location;
				try
				{
					if (location.Length > 512)
					{
						bool saveToFile = true;
						// Only a project with local storage running outside the PC/Unity runtime
						// keeps large payloads inline.
						if (!HostApp.IsRuntimePcOrUnity && project.IsLocalStorage)
						{
							saveToFile = false;
						}

						if (saveToFile)
						{
							ViewPointLocation l = ViewPointLocation.Deserialize(location);
							// The file name is the decimal text of the storage hash, so identical
							// payloads map to the same file name.
							var name = vim.Hash.Long(l.storage).ToString();
							l.items = new List<ItemLocation>(1);
							var item = new ItemLocation()
							{
								file_name = name,
								cloud_flags = ItemLocation.CloudFlags.CloudChanged,
							};
							item.size = l.storage.Length;
							item.hash = vim.Hash.Long(l.storage);
							l.items.Add(item);

							// A throwaway content built on the new single-item location is used
							// only to resolve the file path of item 0 in the current revision's
							// branch folder.
							var vpContent = new ViewPointContent(project);
							vpContent.location = l;
							var path = vpContent.FullLocalPathByIndex(0, project.currentProjectRev.branch_folder);
							Utils.EnsureDirectory(path);
							File.WriteAllBytes(path, l.storage);
							// Storage is cleared only after the file is written, so the
							// re-serialized location carries just the file reference.
							l.storage = null;

							location4newPoints = ViewPointLocation.SerializeToBytes(l);
						}
					}
				}
				catch (Exception e)
				{
					Log.Write(e.ToString());
				}
				return location4newPoints;
			}

			/// <summary>
			/// Assigning responce runs the setter, which loads location from responce.location.
			/// </summary>
			public ViewPointContent(Project project, Responce responce) : this(project)
			{
				this.responce = responce;
			}
			public ViewPointContent(Project project) : base(project)
			{
			}
		}

		public partial class ViewPoint : DocumentPart
		{
			public const string ViewOrderDescKEY = "ViewOrder";

			public ViewPointContent body { get; protected set; }
			public override IContent Body { get { return body; } }

			/// <summary>
			/// Returns false on the main revision. Otherwise any changed base fields are saved
			/// inside one commit, and the result of that commit is returned.
			/// </summary>
			public override bool SaveChanges()
			{
				var changed = DocumentChange.Field.None;
				if (project.CurrentProjectRevIsMain())
					return false;

				var res = project.try_transaction_commit(dbc =>
				{
					if (base.IsChanged())
					{
						if(!base.SaveChanges())
							return new ResultInfo(Result.SQLError);
					}
					return ResultInfo.Ok;
				});

				if(changed != DocumentChange.Field.None)
					project.documentsCacheChange(UUID, this, changed);

				return res.IsOk;
			}


			/// <summary>
			/// Сохранить в базу изменение параметров вида
			/// </summary>
			/// <param name="sViewPoint5"></param>
			/// <returns></returns>
			public ResultInfo SaveChanges(SViewPoint5 sViewPoint5)
			{
				// Saves the given view data as a new body for this view point. Base changes are
				// saved first, then the data is wrapped as a format 1 location that may be moved
				// to a file, and a new body content row is written. The cache is notified only
				// after a successful body write has set changed.
				if (project.CurrentProjectRevIsMain())
					return new ResultInfo(Result.WrongParameters);

				var changed = DocumentChange.Field.None;
				var res = project.try_transaction_commit(dbc =>
				{
					if (base.IsChanged())
					{
						if (!base.SaveChanges())
							return new ResultInfo(Result.SQLError);
					}
					byte[] storage = SViewPoint5.SerializeToBytes(sViewPoint5);
					// Format 1 is the only format the ViewPointContent setter adopts, so the
					// reload at body_responce keeps the new location.
					byte[] location = ViewPointLocation.SerializeToBytes(new ViewPointLocation() { format = 1, storage = storage });
					// A large serialized view is replaced here by a single file reference before
					// it is stored.
					location = ViewPointContent.TrySaveToFile(project, location);

					var r = body_responce;
					r.location = location;
					if (IsPart)
					{
						if (saveChangesDocumentPartContent(DocumentContentType.body, r) == null)
							return new ResultInfo(Result.SQLError);
					}
					else
					{
						if(saveChangesDocumentContent(DocumentContentType.body, r) == null)
							return new ResultInfo(Result.SQLError);
					}
					changed |= DocumentChange.Field.Body;
					// Assigning body_responce runs the ViewPointContent setter, which reloads the
					// body location from the bytes just stored.
					body_responce = r;
					return ResultInfo.Ok;
				});

				if (changed != DocumentChange.Field.None)
					project.documentsCacheChange(UUID, this, changed);

				return res;
			}
			
			/// <summary>
			/// Adds the body's revision id to the base list when a body exists.
			/// </summary>
			protected override List<int> getContentRevisionIds()
			{
				var list = base.getContentRevisionIds();
				if (Body != null)
					list.Add(Body.revision_id);
				return list;
			}

			/// <summary>
			/// Always returns null for view points.
			/// </summary>
			public override IDocument SelectRevision(ProjectRev revision)
			{
				return null;
			}

			/// <summary>
			/// Always returns false for view points.
			/// </summary>
			public override bool RestoreRevision(ProjectRev revision)
			{
				return false;
			}

			/// <summary>
			/// Runs only when the documents cache is enabled. A cached entry with the same id or
			/// part_id is refreshed from the database inside a rollback transaction: it is dropped
			/// from the cache when its path row is gone, otherwise its path and body are replaced
			/// wherever their bytes differ. When the UUID is not cached, project.GetViewPoint is
			/// called and its result is discarded.
			/// </summary>
			public override void UpdateAfterSynk()
			{
				if (project.isDocumentsCacheEnabled())
				{
					var cacheIDoc = project.documentsCacheGet(this.UUID);
					if (cacheIDoc != null)
					{
						project.try_transaction_rollback(dbc =>
						{
							Responce r = null;
							if (IsPart)
							{
								// The cached entry refers to another row, so there is nothing to
								// refresh.
								if (part_id != (cacheIDoc as DocumentPart)?.part_id)
									return ResultInfo.Ok;
								r = project.queryDocumentPartExistPath(part_id);
							}
							else
							{
								if (id != (cacheIDoc as Document)?.id)
									return ResultInfo.Ok;
								r = project.queryDocumentExistPath(id);
							}

							if(r == null)
							{
								project.documentsCacheRemove(external_uuid, this);
								return ResultInfo.Ok;
							}


							var changed = DocumentChange.Field.None;
							// не проверяем UUID, т.к. документ мог быть переопубликован в один проект, но в новом виде
							if (!Utils.IsEquals(r.location, responce.location))
							{
								changed |= DocumentChange.Field.Path;
								// Copies isPart from this object onto the fresh responce before
								// replacing it, so the flag is kept.
								r.isPart = IsPart;
								responce = r;
							}

							Responce rBody = null;
							if (IsPart)
								rBody = project.queryDocumentPartExistLocation(part_id, DocumentContentType.body);
							else
								rBody = project.queryDocumentExistLocation(id, DocumentContentType.body);

							// A missing body row leaves the current body untouched.
							if (rBody != null)
							{
								if (!Utils.IsEquals(rBody.location, body_responce.location))
								{
									changed |= DocumentChange.Field.Body;
									body_responce = rBody;
								}
							}

							if(changed != DocumentChange.Field.None)
								project.documentsCacheChange(UUID, this, changed);

							return ResultInfo.Ok;
						});
					}
					else
					{
						project.GetViewPoint(UUID);
					}
				}
			}

			public override long FilesSize
			{
				get
				{
					long sum = 0;

					sum += body != null ? body.FilesSize : 0;

					return sum;
				}
			}


			/// <summary>
			/// Reads and writes go straight to body, so this throws NullReferenceException on a
			/// view point built without a body responce.
			/// </summary>
			public Responce body_responce { get { return body.responce; } set { body.responce = value; } }

			public ViewPoint(Project project, Responce responce, Responce responce_body) : this(project)
			{
				this.responce = responce;
				this.body = new ViewPointContent(project, responce_body);
			}
			/// <summary>
			/// Leaves body null; only the three-argument constructor creates it.
			/// </summary>
			public ViewPoint(Project project, Responce responce) : this(project)
			{
				this.responce = responce;
			}
			public ViewPoint(Project project) : base(project)
			{

			}
		}

		public partial class ViewPoint
		{
			/// <summary>
			/// Returns null when there is no body. Inline storage is used when present; otherwise
			/// the file of item 0 under the default branch folder is read. Any failure, such as a
			/// missing file or bad bytes, is logged and yields null.
			/// </summary>
			public SViewPoint5 LoadRawData5()
			{
				SViewPoint5 raw = null;

				if (body == null)
					return raw;

				try
				{
					var storage = body.Location.storage;
					if(storage == null)
					{
						var path = body.FullLocalPathByIndex(0);
						storage = File.ReadAllBytes(path);
					}
					if (storage != null)
						raw = SViewPoint5.Deserialize(storage);
				}
				catch(Exception e)
				{
					Log.Write(e.ToString());
				}

				return raw;
			}

			/// <summary>
			/// Asynchronous form of LoadRawData5 that can fetch the file first. The download
			/// callback is called with (body, 0) only when storage is not inline and the file is
			/// not present locally. Its failure result is passed back as is, and read or
			/// deserialize errors become error results paired with null.
			/// </summary>
			public async Task<(ResultInfo, SViewPoint5)> LoadRawData5Async(Func<IContent, int, Task<ResultInfo>> download)
			{
				if(body?.Location == null)
					return (new ResultInfo(Result.UnexpectedError, "Body is empty"), null);
				byte[] storage = body.Location.storage;
				if(storage == null)
				{
					if (!body.IsLocalExistByIndex(0))
					{
						var resDownload = await download(body, 0);
						if (!resDownload.IsOk)
							return (resDownload, null);
					}
					try
					{
						var path = body.FullLocalPathByIndex(0);
						storage = File.ReadAllBytes(path);
					}
					catch (Exception e)
					{
						Log.Write(e.ToString());
						return (ResultInfo.FromException(e), null);
					}
				}

				SViewPoint5 result;
				try
				{
					result = SViewPoint5.Deserialize(storage);
				}
				catch (Exception e)
				{
					Log.Write(e.ToString());
					return (new ResultInfo(Result.UnexpectedError, e.Message, e), null);
				}
				return (ResultInfo.Ok, result);
			}
		}

		/// <summary>
		/// Captures the current revision id, the current document id and the view parts keyed by
		/// external uuid when it is constructed. Every Process call uses these snapshots, so parts
		/// inserted by earlier calls are not added to the map.
		/// </summary>
		private class CadViewpointsAdder
		{
			private readonly Project prj;
			private readonly int currentPrjRevisionId;
			private readonly int currentCadDocumentId;
			private readonly Dictionary<string, Responce> partsPathResponces;

			/// <summary>
			/// A later item with the same key overwrites an earlier one, so the last duplicate
			/// wins.
			/// </summary>
			private static Dictionary<TKey, TValue> ConvertToDictionary<TKey, TValue>(IEnumerable<TValue> items, Func<TValue, TKey> keyFunc)
			{
				var result = new Dictionary<TKey, TValue>();
				foreach (var item in items)
				{
					var key = keyFunc(item);
					result[key] = item;
				}
				return result;
			}

			public CadViewpointsAdder(Project prj)
			{
				this.prj = prj;
				currentPrjRevisionId = prj.currentProjectRev.id;
				currentCadDocumentId = prj.data.CurrentDocumentId;
				partsPathResponces = ConvertToDictionary(prj.queryDocumentPartsPath(DocumentPartType.view), item => item.part_external_uuid);
			}

			class ViewpointData
			{
				public List<string> Path { get; private set; }
				public string Name { get; private set; }

				public ViewpointData(PathLocation path, SViewPoint vp)
				{
					Path = path.items;
					Name = vp.name;
				}
			}

			/// <summary>
			/// Inside one commit, reuses the view part with this guid when it belongs to the
			/// current document, or inserts a new one. It then inserts a path row and a body row
			/// for the current revision. A null view, an empty guid or an empty path returns
			/// UnexpectedError before any insert.
			/// </summary>
			public void Process(List<string> path, SViewPoint5Import view)
			{
				prj.try_transaction_commit(dbc =>
				{
					var result = new ResultInfo(Result.UnexpectedError);
					if (view == null || string.IsNullOrEmpty(view.guid)) return result;
					if (path == null || path.Count == 0) return result;
					int partId;
					// r stays null when no view part has this guid.
					partsPathResponces.TryGetValue(view.guid, out var r);
					if (r != null && r.id == currentCadDocumentId)
					{
						partId = r.part_id;
					}
					else
					{
						var dp = new db.DocumentPart
						{
							uuid = Guid.NewGuid().ToString("N"),
							external_uuid = view.guid,
							type = DocumentPartType.view,
							document_id = currentCadDocumentId,
							created_project_revision_id = currentPrjRevisionId
						};
						dbc.Insert(dp);
						// dp.id is read after Insert, so the new row's id becomes partId.
						partId = dp.id;
					}
					PathLocation locPath = null;
					// An existing path is reused whenever a responce was found, even when a new
					// part was inserted because that responce belonged to another document.
					if (r != null && r.location != null)
					{
						try
						{
							locPath = PathLocation.Deserialize(r.location);
						}
						catch (Exception)
						{
							Log.Write("AddCadViewPoints: existing viewpoint data is invalid!");
						}
					}
					if (locPath == null)
					{
						var desc = new ObjectDescripData()
						{
							descriptions = new List<EntryStringString>()
						};
						// The order key holds the position as text; for example, itemPosition 3
						// stores the value "3".
						desc.descriptions.Add(new EntryStringString() { key = ViewPoint.ViewOrderDescKEY, value = view.itemPosition.ToString() });
						locPath = new PathLocation() { items = path, desc = desc };
					}
					var cp = new DocumentPartContent() { document_part_id = partId, project_revision_id = currentPrjRevisionId, type = DocumentContentType.path };
					Insert(dbc, cp, Guid.NewGuid().ToString("N"), PathLocation.SerializeToBytes(locPath));
					var loc = new DocumentPartContent { document_part_id = partId, project_revision_id = currentPrjRevisionId, type = DocumentContentType.body };
					// Same format 1 wrapping as ViewPoint.SaveChanges, so a large view is moved
					// into a file before the row is inserted.
					var body = ViewPointLocation.SerializeToBytes(new ViewPointLocation() { format = 1, storage = SViewPoint5.SerializeToBytes(view) });
					body = ViewPointContent.TrySaveToFile(prj, body);
					Insert(dbc, loc, Guid.NewGuid().ToString("N"), body);
					return ResultInfo.Ok;
				});
			}
		}

		/// <summary>
		/// Keeps a deserialized CadPartLocation that is synced with responce.location, and resolves
		/// item file names under the location's optional folder.
		/// </summary>
		public class CadPartContent : Content
		{
			CadPartLocation location; // сериализованно сохраняется в responce.location
			public CadPartLocation Location => location;

			/// <summary>
			/// Logs and returns null when indx is out of range; with 2 items, indx 2 logs "indx 2
			/// not in range [0,2]".
			/// </summary>
			ItemLocation getPart(int indx)
			{
				int count = Pathes();
				if (indx < 0 || indx >= count)
				{
					Log.Write("CadPartContent.getPart : indx {0} not in range [0,{1}]", indx, count);
					return null;
				}

				return location.items[indx];
			}

			public string folder { get => location?.folder; }

			public override int Pathes()
			{
				// No location means zero items.
				return location?.items.Count ?? 0;
			}

			/// <summary>
			/// With folder "f" and path "a.data", base.localPath receives Path.Combine("f",
			/// "a.data"); an empty folder passes the path unchanged, and a null path gives null.
			/// </summary>
			protected override string localPath(string path, string branchFolder = null)
			{
				if (path == null)
					return null;

				if (string.IsNullOrEmpty(folder))
					return base.localPath(path, branchFolder);
				else
					return base.localPath(System.IO.Path.Combine(folder, path), branchFolder);
			}

			public override string LocalPathByIndex(int indx, string branchFolder = null)
			{
				var p = getPart(indx);
				if (p == null)
					return null;

				return localPath(p.file_name, branchFolder);
			}

			public override string FullLocalPathByIndex(int indx, string branchFolder = null)
			{
				return fullLocalPath(LocalPathByIndex(indx, branchFolder));
			}

			public override bool IsLocalExistByIndex(int indx, string branchFolder = null)
			{
				return isLocalExist(FullLocalPathByIndex(indx, branchFolder));
			}

			public override Stream GetStreamByIndex(int indx, string branchFolder = null)
			{
				return getStream(FullLocalPathByIndex(indx, branchFolder));
			}

			public override string CloudPathByIndex(int indx)
			{
				// path = "root/items/cad_part_scene_items/BD5B80F7_753347BE_50F57620_4AC5E25F_B95219F0_00000002.data"
				return LocalPathByIndex(indx, string.Empty);
			}

			public override ItemLocation GetLocation(int indx)
			{
				return getPart(indx);
			}

			/// <summary>
			/// True for an out-of-range index or an item with an empty file name.
			/// </summary>
			public override bool IsEmpty(int indx)
			{
				var data = GetLocation(indx);
				if (data == null)
					return true;

				return string.IsNullOrEmpty(data.file_name);
			}

			/// <summary>
			/// Unlike the view point version, this one always updates a DocumentPartContent row.
			/// </summary>
			public override bool UpdateLocation(int indx, ItemLocation location)
			{
				int count = Pathes();
				if (indx < 0 || indx >= count)
					return false;

				this.location.items[indx] = location;

				var res = project.try_transaction_commit(dbc =>
				{
					var resp = responce;
					var content = dbc.Find<DocumentPartContent>(content_id);
					Update(dbc, content, resp.location);
					return ResultInfo.Ok;
				});

				return res.IsOk;
			}

			public override bool IsLocalEquals(byte[] otherLocation)
			{
				CadPartLocation loc = null;
				if (otherLocation != null)
				{
					try { loc = CadPartLocation.Deserialize(otherLocation); }
					catch (Exception e)
					{
						Log.Write(e.ToString());
						return false;
					}
				}
				return CadPartLocation.IsLocalEquals(location, loc);
			}


			public override long FilesSize
			{
				get { return location?.FilesSize ?? 0; }
			}

			#region responce

			public override Responce responce
			{
				get
				{
					Responce r = base.responce;
					// синхронизировать location и его представление в responce - указанная багодать, хотя это и замусоривает память
					if (location != null)
						r.location = CadPartLocation.SerializeToBytes(location);
					return r;
				}
				set
				{
					// Any format is accepted here, and deserialization errors reach the caller.
					base.responce = value;
					// синхронизировать location и его представление в responce - указанная багодать, хотя это и замусоривает память
					if (value.location != null)
						location = CadPartLocation.Deserialize(value.location);
				}
			}

			#endregion

			public override bool RequiredForOpenProject { get => false; }
			public override bool RequiredForLoad3D { get => true; }

			public CadPartContent(Project project, Responce responce) : this(project)
			{
				this.responce = responce;
			}
			public CadPartContent(Project project) : base(project)
			{
			}
		}

		/// <summary>
		/// Holds up to nine scene contents, each created the first time SetResponce routes a
		/// responce of its content type to it.
		/// </summary>
		public class CadPart : DocumentPart
		{
			public CadPartContent scene_props { get; private set; }
			public CadPartContent scene_user_props { get; private set; }
			public CadPartContent scene_definition { get; private set; }
			public CadPartContent scene_items { get; private set; }
			public CadPartContent scene_texs { get; private set; }
			public CadPartContent scene_texs_dxt { get; private set; }
			public CadPartContent scene_texs_pvrtc { get; private set; }
			public CadPartContent scene_texs_hires { get; private set; }
			public CadPartContent scene_texs_dxt_hires { get; private set; }
			public override IContent Body { get { return null; } }

			/// <summary>
			/// Notifies the viewer of a scene change only when the base removal succeeds.
			/// </summary>
			public override bool Remove()
			{
				var r = base.Remove();
				if(r)
					project.opViewerSceneChanged(false, true);
				return r;
			}

			/// <summary>
			/// Adds revision ids for whichever of props, user props, definition, items, texs, dxt
			/// and pvrtc exist.
			/// </summary>
			protected override List<int> getContentRevisionIds()
			{
				var list = base.getContentRevisionIds();
				if (scene_props != null)
					list.Add(scene_props.revision_id);
				if (scene_user_props != null)
					list.Add(scene_user_props.revision_id);
				if (scene_definition != null)
					list.Add(scene_definition.revision_id);
				if (scene_items != null)
					list.Add(scene_items.revision_id);
				if (scene_texs != null)
					list.Add(scene_texs.revision_id);
				if (scene_texs_dxt != null)
					list.Add(scene_texs_dxt.revision_id);
				if (scene_texs_pvrtc != null)
					list.Add(scene_texs_pvrtc.revision_id);
				return list;
			}

			public override IDocument SelectRevision(ProjectRev revision)
			{
				return null;
			}

			public override bool RestoreRevision(ProjectRev revision)
			{
				return false;
			}


			/// <summary>
			/// Sums all nine slots, skipping the absent ones.
			/// </summary>
			public override long FilesSize
			{
				get
				{
					long sum = 0;

					sum += scene_props != null ? scene_props.FilesSize : 0;
					sum += scene_user_props != null ? scene_user_props.FilesSize : 0;
					sum += scene_definition != null ? scene_definition.FilesSize : 0;
					sum += scene_items != null ? scene_items.FilesSize : 0;
					sum += scene_texs != null ? scene_texs.FilesSize : 0;
					sum += scene_texs_hires != null ? scene_texs_hires.FilesSize : 0;
					sum += scene_texs_dxt != null ? scene_texs_dxt.FilesSize : 0;
					sum += scene_texs_dxt_hires != null ? scene_texs_dxt_hires.FilesSize : 0;
					sum += scene_texs_pvrtc != null ? scene_texs_pvrtc.FilesSize : 0;

					return sum;
				}
			}


			/// <summary>
			/// Getter returns null while the slot is absent; the setter creates the slot first, and
			/// its own setter then loads the location. The eight accessors below follow the same
			/// pattern.
			/// </summary>
			public Responce scene_props_responce
			{
				get { return scene_props == null ? null : scene_props.responce; }
				set
				{
					if (scene_props == null)
						scene_props = new CadPartContent(project);

					scene_props.responce = value;
				}
			}

			public Responce scene_user_props_responce
			{
				get { return scene_user_props == null ? null : scene_user_props.responce; }
				set
				{
					if (scene_user_props == null)
						scene_user_props = new CadPartContent(project);

					scene_user_props.responce = value;
				}
			}

			public Responce scene_definition_responce
			{
				get { return scene_definition == null ? null : scene_definition.responce; }
				set
				{
					if (scene_definition == null)
						scene_definition = new CadPartContent(project);

					scene_definition.responce = value;
				}
			}

			public Responce scene_items_responce
			{
				get { return scene_items == null ? null : scene_items.responce; }
				set
				{
					if (scene_items == null)
						scene_items = new CadPartContent(project);

					scene_items.responce = value;
				}
			}

			public Responce scene_texs_responce
			{
				get { return scene_texs == null ? null : scene_texs.responce; }
				set
				{
					if (scene_texs == null)
						scene_texs = new CadPartContent(project);

					scene_texs.responce = value;
				}
			}

			public Responce scene_texs_dxt_responce
			{
				get { return scene_texs_dxt == null ? null : scene_texs_dxt.responce; }
				set
				{
					if (scene_texs_dxt == null)
						scene_texs_dxt = new CadPartContent(project);

					scene_texs_dxt.responce = value;
				}
			}

			public Responce scene_texs_pvrtc_responce
			{
				get { return scene_texs_pvrtc == null ? null : scene_texs_pvrtc.responce; }
				set
				{
					if (scene_texs_pvrtc == null)
						scene_texs_pvrtc = new CadPartContent(project);

					scene_texs_pvrtc.responce = value;
				}
			}

			public Responce scene_texs_hires_responce
			{
				get { return scene_texs_hires == null ? null : scene_texs_hires.responce; }
				set
				{
					if (scene_texs_hires == null)
						scene_texs_hires = new CadPartContent(project);

					scene_texs_hires.responce = value;
				}
			}

			public Responce scene_texs_dxt_hires_responce
			{
				get { return scene_texs_dxt_hires == null ? null : scene_texs_dxt_hires.responce; }
				set
				{
					if (scene_texs_dxt_hires == null)
						scene_texs_dxt_hires = new CadPartContent(project);

					scene_texs_dxt_hires.responce = value;
				}
			}

			/// <summary>
			/// Content types with no case leave the part unchanged, and user_property is dropped
			/// unless enable_user_property is true.
			/// </summary>
			public void SetResponce(Responce resp, bool enable_user_property)
			{
				switch (resp.content_type)
				{
					case DocumentContentType.property:
						scene_props_responce = resp;
						break;
					case DocumentContentType.user_property:
						if (enable_user_property)
						{
							scene_user_props_responce = resp;
						}
						break;
					case DocumentContentType.cad_part_scene_definition:
						scene_definition_responce = resp;
						break;
					case DocumentContentType.cad_part_scene_items:
						scene_items_responce = resp;
						break;
					case DocumentContentType.cad_part_scene_texs:
						scene_texs_responce = resp;
						break;
					case DocumentContentType.cad_part_scene_texs_dxt:
						scene_texs_dxt_responce = resp;
						break;
					case DocumentContentType.cad_part_scene_texs_pvrtc:
						scene_texs_pvrtc_responce = resp;
						break;
					case DocumentContentType.cad_part_scene_texs_hires:
						scene_texs_hires_responce = resp;
						break;
					case DocumentContentType.cad_part_scene_texs_dxt_hires:
						scene_texs_dxt_hires_responce = resp;
						break;
				}
			}

			#region CadPart

			public CadPart(Project project, Responce responce) : this(project)
			{
				this.responce = responce;
			}
			public CadPart(Project project) : base(project)
			{
			}

			/// <summary>
			/// Opens the Props5 database for this part and returns its first LevelGridData row. It
			/// returns null when the open fails or the table is empty, and disposes the connection
			/// after the read.
			/// </summary>
			public LevelGridData GetGridsAndLevels()
			{
				LevelGridData data = null;
				var dbConn = Props5.DBConnection.Open(this, null, false, out var conn);
				if (dbConn.IsOk && conn != null)
				{
					conn.try_transaction(sql =>
					{
						data = sql.Table<LevelGridData>().FirstOrDefault();
						return ResultInfo.Ok;
					}, false);
					conn.Dispose();
				}
				return data;
			}

			#endregion
		}
		
		/// <summary>
		/// Sets sheet source names for provider links, file imports and CAD imports. A name that
		/// ends in " (Provider)" marks a provider-linked source.
		/// </summary>
		public class SourceNameWriter
		{
			public void UpdateOnConnectToIngegration(SSheet sheet, CDELink cdeLink, Func<CDELink, string> cdeFilenameFactory)
			{
				if (sheet == null)
					return;
				string filename = cdeFilenameFactory(cdeLink);
				sheet.SetSourceName(filename, cdeLink.Provider);
			}

			/// <summary>
			/// Strips a trailing " (Provider)" from the old name: with provider "P", "Plan (P)" has
			/// length 8 and loses 1 + 3 = 4 characters, giving "Plan". Without such a suffix, the
			/// old source filename is used, and when that is null or the old name is null, "n/a" is
			/// used.
			/// </summary>
			public void UpdateOnDisconnectFromIntegration(SSheet oldSheet, SSheet newSheet)
			{
				if (oldSheet == null || newSheet == null)
					return;

				var oldSourceName = oldSheet.GetSourceName();
				string sourceName = "n/a";
				if (oldSourceName != null)
				{
					var cutSubstr = CDELink.Providers.FirstOrDefault(cde => oldSourceName.EndsWith(" (" + cde + ")"));
					if (cutSubstr != null)
					{
						sourceName = oldSourceName.Substring(0, oldSourceName.Length - (cutSubstr.Length + 3));
					}
					else
					{
						sourceName = oldSheet.GetSourceFilename() ?? sourceName;
					}
				}
				newSheet.SetSourceName(sourceName);
			}

			/// <summary>
			/// Stores only the file name part of sheetPath as both source filename and source name,
			/// or "n/a" when the path is null or empty.
			/// </summary>
			public void UpdateOnImportFromFile(SSheet sheet, string sheetPath)
			{
				if (sheet == null)
					return;
				string name = "n/a";
				if (string.IsNullOrEmpty(sheetPath) == false)
					name = Path.GetFileName(sheetPath);
				sheet.SetSourceFilename(name);
				sheet.SetSourceName(name);
			}

			/// <summary>
			/// Updates both filenames but keeps a provider-tagged source name, so a re-import from
			/// CAD does not replace a link name.
			/// </summary>
			public void UpdateOnImportFromCad(SSheet sheet, string owningFilename, string revitFilename)
			{
				if (sheet == null)
					return;

				sheet.SetSourceFilename(owningFilename);
				sheet.SetRevitFilename(revitFilename);

				var prevSourceName = sheet.GetSourceName();
				var newSourceName = owningFilename;
				if(IsCdeSourceName(prevSourceName))
				{
					newSourceName = prevSourceName;
				}

				sheet.SetSourceName(newSourceName);
			}

			/// <summary>
			/// True only for a non-null name that ends with " (" + provider + ")" for one of
			/// CDELink.Providers.
			/// </summary>
			internal static bool IsCdeSourceName(string old)
			{
				if (old == null)
					return false;

				var cutSubstr = CDELink.Providers.FirstOrDefault(cde => old.EndsWith(" (" + cde + ")"));
				if (cutSubstr != null)
				{
					return true;
				}

				return false;
			}
		}
	}
}
