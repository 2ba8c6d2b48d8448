/*
 * Stores and reads project data in a SQLite database: content rows with optional location blobs
 * and a UUID row each, notifications, typed project parameters, and a key/value preferences blob
 * kept inside one parameter. Most database work runs inside try_transaction_commit for writes or
 * try_transaction_rollback for reads, and the lambda's ResultInfo is the transaction's result.
 * getProjectParams rebuilds the cached localParams from the typed parameter readers, and the
 * permission checks read from that cache. Preferences are deserialized from the prefs parameter,
 * changed, reserialized and written back in one commit transaction.
 */
using amazon.lib;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using LitJson;
using vim;

namespace ralveto
{
	public partial class Project : IDisposable
	{
		#region DocumentPart

		/// <summary>
		/// Writes a content row, its UUID row and, if given, a Location row. loc_id is reset first,
		/// so it is either 0 or the id of the Location row inserted here. The UUID row takes the id
		/// that the preceding Insert gave the content row, so the content row must be inserted
		/// first. The type patterns are tried in order and the first match wins. If the object
		/// matches none of them, only the Location row is written.
		/// </summary>
		protected static db.ContentLocation Insert(SQLiteConnection dbc, db.ContentLocation contentLoc, string content_uuid, byte[] location = null)
		{
			contentLoc.loc_id = 0;
			if (!locationIsEmpty(location))
			{
				db.Location loc = new();
				loc.location = location;
				dbc.Insert(loc);
				contentLoc.loc_id = loc.id;
			}
			if (contentLoc is db.DocumentPartContent documentPartContent)
			{
				dbc.Insert(documentPartContent);
				dbc.Insert(new db.DocumentPartContentUUID() {
					id = documentPartContent.id,
					uuid = content_uuid,
				});
			}
			else if (contentLoc is db.DocumentContent documentContent)
			{
				dbc.Insert(documentContent);
				dbc.Insert(new db.DocumentContentUUID() {
					id = documentContent.id,
					uuid = content_uuid,
				});
			}
			else if (contentLoc is db.Content content)
			{
				dbc.Insert(content);
				dbc.Insert(new db.ContentUUID() {
					id = content.id,
					uuid = content_uuid,
				});
			}

			return contentLoc;
		}

		static db.ContentLocation InsertEmptyPartPath(SQLiteConnection dbc, int revisionId, int partId, db.DocumentContentSubType subType = db.DocumentContentSubType._default)
		{
			db.DocumentPartContent content = new()
			{
				type = db.DocumentContentType.path,
				sub_type = subType,
				document_part_id = partId,
				project_revision_id = revisionId
			};

			// The "N" format gives 32 hex digits with no hyphens. Passing no location leaves
			// loc_id at 0.
			return Insert(dbc, content, Guid.NewGuid().ToString("N"), null);
		}

		/// <summary>
		/// Keeps the Location row in step with the new blob, then updates the content row. There
		/// are four cases: no row and empty blob returns at once without updating the content row;
		/// no row and a blob inserts a Location and links it; a row and empty blob deletes it and
		/// sets loc_id to 0; a row and a blob overwrites the blob under the same id.
		/// </summary>
		protected static db.ContentLocation Update(SQLiteConnection dbc, db.ContentLocation content, byte[] location = null)
		{
			if (content.loc_id == 0)
			{
				if (locationIsEmpty(location))
					return content;
				db.Location loc = new();
				loc.location = location;
				dbc.Insert(loc);
				content.loc_id = loc.id;
			}
			else
			{
				if (locationIsEmpty(location))
				{
					dbc.Delete<db.Location>(content.loc_id);
					content.loc_id = 0;
				}
				else
				{
					db.Location loc = new();
					loc.id = content.loc_id;
					loc.location = location;
					dbc.Update(loc);
				}
			}
			if (content is db.DocumentPartContent documentPartContent)
				dbc.Update(documentPartContent);
			else if (content is db.DocumentContent documentContent) 
				dbc.Update(documentContent);
			else if (content is db.Content c) 
				dbc.Update(c);
			return content;
		}

		/// <summary>
		/// Returns null when loc_id is 0 or no Location row has that id. A Responce also gets the
		/// blob in its location field, null included.
		/// </summary>
		public static byte[] ReadLocation(SQLiteConnection dbc, db.ContentLocation content)
		{
			if (content.loc_id == 0)
				return null;

			byte[] location = null;
			var loc = dbc.Find<db.Location>(content.loc_id);
			if (loc != null)
				location = loc.location;
			if (content is db.Responce responce)
				responce.location = location;
			return location;
		}

		/// <summary>
		/// Removes the Location row only when loc_id is positive. The content row and its UUID row
		/// are then deleted by the same id, because Insert gives both rows that id. A null argument
		/// or an unmatched type removes only the Location row, or nothing.
		/// </summary>
		protected static void Delete(SQLiteConnection dbc, db.ContentLocation contentLoc)
		{
			if (contentLoc == null)
				return;
			if (contentLoc.loc_id > 0)
				dbc.Delete<db.Location>(contentLoc.loc_id);
			switch (contentLoc)
			{
				case db.DocumentPartContent dpc:
					{
						int id = dpc.id;
						dbc.Delete<db.DocumentPartContent>(id);
						dbc.Delete<db.DocumentPartContentUUID>(id);
						break;
					}
				case db.DocumentContent dc:
					{
						int id = dc.id;
						dbc.Delete<db.DocumentContent>(id);
						dbc.Delete<db.DocumentContentUUID>(id);
						break;
					}
				case db.Content cc:
					{
						int id = cc.id;
						dbc.Delete<db.Content>(id);
						dbc.Delete<db.ContentUUID>(id);
						break;
					}
				default:
					break;
			}
		}
		#endregion //DocumentPart

		#region Path and Stream

		public static string MakePath(FileType fileType, string nameOrPath = "")
		{
			// ItemsInfo is indexed by the enum's integer value. Type 0 uses nameOrPath unchanged,
			// and every other type places it under that type's directory. With the default empty
			// name, Path.Combine returns the directory itself.
			string defDir = ItemsInfo[(int)fileType].Dir;
			string path = (int)fileType == 0 ? nameOrPath : Path.Combine(defDir, nameOrPath);
			return Utils.CleanName4ZipEntry(path);
		}

		/// <summary>
		/// Reads the stream as JSON and returns the last cameraStream entry's "timer" in rounded
		/// milliseconds. firstFrame receives the first entry as JSON text. For example, a timer of
		/// 12.3456 gives 12345.6 + 0.5 = 12346.1, which truncates to 12346. Any exception is logged
		/// and 0 is returned. If the cast of "timer" fails, firstFrame may already be set while ms
		/// stays 0.
		/// </summary>
		public static int tryGetTrackDuration(Stream stream, out string firstFrame)
		{
			int ms = 0;
			firstFrame = null;
			try
			{
				// Rewinds before parsing, and again after it, so the caller gets the stream back
				// at its start. The second rewind does not run when parsing throws.
				if (stream.CanSeek)
					stream.Seek(0, SeekOrigin.Begin);
				var strdr = new StreamReader(stream);
				JsonData root = JsonMapper.ToObject(strdr);
				JsonData camStream = root["cameraStream"];
				if (camStream.IsArray && camStream.Count > 0)
				{
					JsonData last = camStream[camStream.Count - 1];
					firstFrame = JsonMapper.ToJson(camStream[0]);
					double t = (double)last["timer"];
					ms = (int)(1000 * t + 0.5);
				}

				if (stream.CanSeek)
					stream.Seek(0, SeekOrigin.Begin);
			}
			catch (Exception e)
			{
				Log.Write(e.ToString());
			}
			return ms;
		}

		#endregion //Path and Stream

		#region Notification
		bool isExistTableNotification(SQLiteConnection dbc)
		{
			// The table name is aliased to the author column so the query can map it onto Responce
			// rows. Only the row count is used.
			var lst = dbc.Query<db.Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name='Notification'");
			return lst != null && lst.Count > 0;
		}

		public db.Notification NotificationAdd(db.Notification.TypeEnum typeEnum, byte[] body)
		{
			// created and uuid are fixed before the transaction runs, and this same object is what
			// gets inserted and returned.
			db.Notification note = new()
			{
				created = DateTime.UtcNow,
				uuid = Guid.NewGuid().ToString("N"),
				type = (int)typeEnum,
				body = body,
			};

			try_transaction_commit((dbc) => {
				// The Notification table is created lazily on the first add, so the other
				// notification methods check that it exists before they touch it.
				if (!isExistTableNotification(dbc))
					dbc.CreateTable<db.Notification>();
				dbc.Insert(note);
				return ResultInfo.Ok;
			});

			return note;
		}

		public void NotificationForeach(db.Notification.TypeEnum typeEnum, Action<db.Notification> item)
		{
			// The read runs in a rollback transaction. Deferred enumerates lazily, so the callback
			// runs for each row while the transaction is still open. When the table is missing,
			// the callback is never called.
			try_transaction_rollback(dbc => {

				if (isExistTableNotification(dbc))
					foreach (var rec in dbc.Table<db.Notification>().Where(row => row.type == (int)typeEnum).Deferred())
						item(rec);
				return ResultInfo.Ok;
			});
		}

		public void NotificationSetReaded(long id, bool readed)
		{
			try_transaction_commit((dbc) => {
				if (isExistTableNotification(dbc))
				{
					// The flag is stored as 1 or 0.
					dbc.Execute("update \"Notification\" set \"readed\" = ? where \"id\" = ? ", readed ? 1 : 0, id);
				}
				return ResultInfo.Ok;
			});
		}

		public void NotificationDelete(long id)
		{
			try_transaction_commit((dbc) => {
				if (isExistTableNotification(dbc))
				{
					dbc.Delete<db.Notification>(id);
				}
				return ResultInfo.Ok;
			});
		}

		public void NotificationDeleteAll(db.Notification.TypeEnum typeEnum)
		{
			try_transaction_commit((dbc) => {
				if (isExistTableNotification(dbc))
				{
					// Removes every notification of the given type in a single statement.
					dbc.Execute("delete from \"Notification\" where \"type\" = ?", (int)typeEnum);
				}
				return ResultInfo.Ok;
			});
		}
		#endregion //Notification

		#region Params

		public ProjectParams Params
		{
			get { return localParams; }
			set { localParams = value; }
		}

		/// <summary>
		/// Rebuilds localParams from the stored parameters. The license id and role in the old
		/// cache are carried over and written back at the end, whatever the transaction's result.
		/// The stored license_id is read only when no nonzero id was carried over. Nothing past the
		/// bucket name is loaded unless project_created is true, and the cloud and permission
		/// fields are skipped when IsCleared is set.
		/// </summary>
		protected ProjectParams getProjectParams(string bucketName = null)
		{
			int license_id = 0;
			UserInfo.UserRole role = UserInfo.UserRole.NONE;
			if (localParams != null)
			{
				license_id = localParams.license_id;
				role = localParams.license_role;
			}

			// The cache is cleared first so the lambda fills in a fresh object. The bucketName
			// argument is kept only when project_created is false; otherwise the stored
			// bucket_name replaces it.
			localParams = null;
			var res = try_transaction_rollback(dbc =>
			{
				localParams = new ProjectParams
				{
					bucketName = bucketName,
				};
				bool project_created = ParamAsBool(db.ProjectParamType.project_created);
				if (project_created)
				{
					localParams.title = ParamAsString(db.ProjectParamType.title);
					localParams.bucketName = ParamAsString(db.ProjectParamType.bucket_name);
					localParams.uuid = ParamAsString(db.ProjectParamType.uuid);

					if (license_id == 0)
						license_id = ParamAsInt(db.ProjectParamType.license_id);

					if (!IsCleared)
					{
						string api = ParamAsString(db.ProjectParamType.cloud_storage_api);
						string localDir = ParamAsString(db.ProjectParamType.cloud_storage_local_dir);
						string region = ParamAsString(db.ProjectParamType.region);
						// cloudStorage stays null unless api or localDir is non-empty. A region on
						// its own does not create it.
						if (!string.IsNullOrEmpty(api) || !string.IsNullOrEmpty(localDir))
						{
							localParams.cloudStorage = new ProjectParams.CloudStorage
							{
								api = api,
								localDir = localDir,
								region = region
							};
						}

						localParams.revisionBeforeDetaching = ParamAsString(db.ProjectParamType.revisionBeforeDetaching);
						localParams.bucketNameBeforeDetaching = ParamAsString(db.ProjectParamType.bucketNameBeforeDetaching);

						// When Prj4_IsEmpty reports true, a revision is selected first so that
						// version and revision can be read from _currentProjectRev below.
						if (Prj4_IsEmpty())
							SelectRevisonByNumber(-1, false);

						if (_currentProjectRev != null)
						{
							localParams.version = _currentProjectRev.project_version;
							localParams.revision = _currentProjectRev.number.ToString();
						}

						// Permissions and external links are only loaded for a project that has a
						// bucket name. Each is also ignored unless its stored email matches the
						// current user.
						if (!string.IsNullOrEmpty(localParams.bucketName))
						{
							var data = ParamAsBlob(db.ProjectParamType.permissions);
							if (data != null)
							{
								SPermissions permissions = SPermissions.Deserialize(data);
								// Permissions with fewer than 91 ops entries are left unset, which
								// makes IsEnable return false for non-local projects.
								if (permissions.ops.Count >= 91 && UserInfo.IsUserEmailSameAsCurrent(permissions.email))
									localParams.Permissions = permissions;
							}

							data = ParamAsBlob(db.ProjectParamType.external_links);
							if (data != null)
							{
								var links = ProjectExternalLinks.Deserialize(data);
								if (UserInfo.IsUserEmailSameAsCurrent(links.email))
									localParams.ExternalLinks = links;
							}
						}

						localParams.RegularIssuesCreationDisabled = ParamAsBool(db.ProjectParamType.regularIssuesCreationDisabled);

						localParams.ownerFullName = ParamAsString(db.ProjectParamType.ownerFullName);

						localParams.clashAutomation = ParamAsBool(db.ProjectParamType.clashAutomation);
						localParams.allowClashBCFExport = ParamAsBool(db.ProjectParamType.allowClashBCFExport);

						localParams.isWorkflowEnabled = ParamAsBool(db.ProjectParamType.isWorkflowEnabled);

						localParams.isSeparatedProcoreStatuses = ParamAsBool(db.ProjectParamType.isSeparatedProcoreStatuses);
					}
				}
				return ResultInfo.Ok;
			});
			if (!res.IsOk)
				Log.Write(res.ToString());
			localParams.license_id = license_id;
			localParams.license_role = role;

			return localParams;
		}

		public ProjectParams GetRevisionParamsLocal(string bucketName = null)
		{
			localParams = getProjectParams(bucketName);
			return localParams;
		}

		#region project_params
		/// <summary>
		/// Finds the parameter row whose key is the enum's integer value. res keeps its default (0
		/// here, false, null or DateTime.MinValue in the siblings) unless the lambda reaches the
		/// assignment. Each read opens its own rollback transaction.
		/// </summary>
		public int ParamAsInt(db.ProjectParamType type)
		{
			int res = 0;
			try_transaction_rollback(dbc => {
				db.ProjectParamAsInt param = dbc.Find<db.ProjectParamAsInt>((int)type);
				res = param.value;
				return ResultInfo.Ok;
			});
			return res;
		}

		public long ParamAsLong(db.ProjectParamType type)
		{
			long res = 0;
			try_transaction_rollback(dbc => {
				db.ProjectParamAsLong param = dbc.Find<db.ProjectParamAsLong>((int)type);
				res = param.value;
				return ResultInfo.Ok;
			});
			return res;
		}

		public bool ParamAsBool(db.ProjectParamType type)
		{
			bool res = false;
			try_transaction_rollback(dbc =>
			{
				var param = dbc.Find<db.ProjectParamAsBool>((int)type);
				res = param.value;
				return ResultInfo.Ok;
			});
			return res;
		}

		public string ParamAsString(db.ProjectParamType type)
		{
			string res = null;
			try_transaction_rollback(dbc => {
				var param = dbc.Find<db.ProjectParamAsString>((int)type);
				res = param.value;
				return ResultInfo.Ok;
			});
			return res;
		}

		public DateTime ParamAsDateTime(db.ProjectParamType type)
		{
			DateTime res = DateTime.MinValue;
			try_transaction_rollback(dbc => {
				var param = dbc.Find<db.ProjectParamAsDateTime>((int)type);
				res = param.value;
				return ResultInfo.Ok;
			});
			return res;
		}

		public byte[] ParamAsBlob(db.ProjectParamType type)
		{
			byte[] res = null;
			try_transaction_rollback(dbc => {
				var param = dbc.Find<db.ProjectParamAsBlob>((int)type);
				res = param.value;
				return ResultInfo.Ok;
			});
			return res;
		}

		/// <summary>
		/// sqlite-net's Update only changes an existing row with this key and does not insert one,
		/// so the parameter row must already exist. The same holds for every ParamSet overload
		/// below.
		/// </summary>
		protected ResultInfo ParamSet(db.ProjectParamType type, int val)
		{
			var res = try_transaction_commit(dbc => {
				db.ProjectParamAsInt param = new()
				{
					id = type,
					value = val
				};
				dbc.Update(param);
				return ResultInfo.Ok;
			});
			return res;
		}

		protected ResultInfo ParamSetLong(db.ProjectParamType type, long val)
		{
			var res = try_transaction_commit(dbc => {
				db.ProjectParamAsLong param = new()
				{
					id = type,
					value = val
				};
				dbc.Update(param);
				return ResultInfo.Ok;
			});
			return res;
		}

		protected ResultInfo ParamSet(db.ProjectParamType type, bool val)
		{
			var res = try_transaction_commit(dbc => {
				db.ProjectParamAsBool param = new()
				{
					id = type,
					value = val,
				};
				dbc.Update(param);
				return ResultInfo.Ok;
			});
			return res;
		}
		protected ResultInfo ParamSet(db.ProjectParamType type, string val)
		{
			var res = try_transaction_commit(dbc => {
				db.ProjectParamAsString param = new()
				{
					id = type,
					value = val,
				};
				dbc.Update(param);
				return ResultInfo.Ok;
			});
			return res;
		}
		protected ResultInfo ParamSet(db.ProjectParamType type, DateTime val)
		{
			var res = try_transaction_commit(dbc => {
				db.ProjectParamAsDateTime param = new()
				{
					id = type,
					value = val,
				};
				dbc.Update(param);
				return ResultInfo.Ok;
			});
			return res;
		}

		protected ResultInfo ParamSet(db.ProjectParamType type, byte[] val)
		{
			var res = try_transaction_commit(dbc => {
				db.ProjectParamAsBlob param = new()
				{
					id = type,
					value = val,
				};
				dbc.Update(param);
				return ResultInfo.Ok;
			});
			return res;
		}
		#endregion //project_params
		#endregion //Params

		public bool CanLoadOldTasks()
		{
			if (IsCleared)
			{
				Log.Write("project cleared");
				return false;
			}

			// Versions are compared as strings with string.Compare. A null version counts as older
			// than ClassVersion, so a project without a revision cannot load old tasks.
			if (Params == null || string.Compare(Params.version, ProjectParams.ClassVersion) < 0)
				return false;

			var region = Params?.cloudStorage?.region;
			// A stored region must equal the current user's server region. An empty region passes
			// the check.
			if (!string.IsNullOrEmpty(region) && region != UserInfo.CurrentUser?.ServerRegion?.id)
			{
				return false;
			}
			return true;
		}

		public ResultInfo updateProjectParamPermisions()
		{
			// Writes the cached permissions back to the permissions parameter. When none are
			// cached, nothing is written and Ok is returned.
			if (Params.Permissions != null)
				return ParamSet(db.ProjectParamType.permissions, SPermissions.SerializeToBytes(Params.Permissions));
			return ResultInfo.Ok;
		}

		/// <summary>
		/// returns false if Params.Permissions is not set (not synced).
		/// </summary>
		public bool IsEnable(Marker.OP op, bool checkReadOnly = true)
		{
			// A local project allows every operation. Otherwise a missing permission set, or
			// read-only mode when checkReadOnly is true, denies it before the User role is
			// checked.
			if (IsLocal)
				return true;
			if (Params.Permissions == null || (checkReadOnly && IsReadOnly))
				return false;
			return Params.Permissions.IsEnable(Marker.PermissionRole.User, op);
		}

		public bool isDisableEdit3d()
		{
			// Editing is disabled only when neither Edit3d nor Append3d is allowed.
			return !IsEnable(Marker.OP.Edit3d) && !IsEnable(Marker.OP.Append3d);
		}

		public bool isDisableEdit2d()
		{
			return !IsEnable(Marker.OP.Edit2d) && !IsEnable(Marker.OP.Append2d);
		}

		public bool IsEnableCreate3d()
		{
			return IsEnable(Marker.OP.Edit3d) || IsEnable(Marker.OP.Append3d);
		}

		public bool IsEnableEdit(Project.Cad cad)
		{
			return IsEnableEdit3d(cad?.author);
		}

		/// <summary>
		/// A null author denies editing, even for a local project. Full Edit3d allows editing any
		/// author's model. Append3d allows it only when the author's email is the current user's,
		/// and then the Author role must also allow Append3d.
		/// </summary>
		public bool IsEnableEdit3d(string author)
		{
			if (author is null)
				return false;
			if (IsLocal)
				return true;

			if (Params.Permissions == null || IsReadOnly)
				return false;

			if (IsEnable(Marker.OP.Edit3d))
				return true;
			if (IsEnable(Marker.OP.Append3d))
			{
				if (UserInfo.IsUserEmailSameAsCurrent(author))
					return Params.Permissions.IsEnable(Marker.PermissionRole.Author, Marker.OP.Append3d);
			}
			return false;
		}

		public bool IsEnableCreate2d(Project.Cad cad = null)
		{
			return IsEnableCreate2d(cad?.author);
		}

		/// <summary>
		/// Without an author this is the general 2d create check. With an author it follows the
		/// same order as IsEnableEdit3d, using the 2d operations.
		/// </summary>
		public bool IsEnableCreate2d(string author)
		{
			if (author is null)
			{
				return IsEnable(Marker.OP.Edit2d) || IsEnable(Marker.OP.Append2d);
			}
			else
			{
				if (IsLocal)
					return true;

				if (Params.Permissions == null || IsReadOnly)
					return false;

				if (IsEnable(Marker.OP.Edit2d))
					return true;
				if (IsEnable(Marker.OP.Append2d))
				{
					if (UserInfo.IsUserEmailSameAsCurrent(author))
						return Params.Permissions.IsEnable(Marker.PermissionRole.Author, Marker.OP.Append2d);
				}
				return false;
			}
		}

		public bool IsEnableEdit(Project.Sheet sheet)
		{
			if (sheet is null)
				return false;
			if (IsLocal)
				return true;

			if (Params.Permissions == null || IsReadOnly)
				return false;

			if (IsEnable(Marker.OP.Edit2d))
				return true;
			// The second if is the body of the first, so the author is only compared when Append2d
			// is allowed.
			if (IsEnable(Marker.OP.Append2d))
			if (UserInfo.IsUserEmailSameAsCurrent(sheet.author))
				return Params.Permissions.IsEnable(Marker.PermissionRole.Author, Marker.OP.Append2d);

			return false;

		}

		public bool IsEnableSync()
		{
			if (IsLocal)
				return true;

			if (Params.Permissions == null || IsReadOnly)
				return false;

			// Sync is allowed when the User role has any one of the seven listed operations.
			return (Params.Permissions.IsEnable(Marker.PermissionRole.User, Marker.OP.Edit3d)
				|| Params.Permissions.IsEnable(Marker.PermissionRole.User, Marker.OP.Append3d)
				|| Params.Permissions.IsEnable(Marker.PermissionRole.User, Marker.OP.Edit2d)
				|| Params.Permissions.IsEnable(Marker.PermissionRole.User, Marker.OP.Append2d)
				|| Params.Permissions.IsEnable(Marker.PermissionRole.User, Marker.OP.EditVideotracks)
				|| Params.Permissions.IsEnable(Marker.PermissionRole.User, Marker.OP.EditViewpoints))
				|| Params.Permissions.IsEnable(Marker.PermissionRole.User, Marker.OP.ChangeMetadata);
		}

		public bool IsEnableRemove3d(Project.Cad cad)
		{
			if (!IsEnableEdit(cad))
				return false;
			return true;
		}

		public bool IsEnableImport3d()
		{
			if (!IsEnableCreate3d())
				return false;
			return true;
		}

		public bool IsEnabledPositioning()
		{
			// Positioning needs both operations. The log line records which one was denied.
			bool okEdit3d = IsEnable(Marker.OP.Edit3d);
			bool okAssignObjectProperties = IsEnable(Marker.OP.AssignObjectProperties);
			bool res = okEdit3d && okAssignObjectProperties;
			if (!res)
			{
				Log.Write($"canSetPositioning == false: Edit3d == {okEdit3d}; AssignObjectProperties == {okAssignObjectProperties}");
			}
			return res;
		}

		#region prefs

		/// <summary>
		/// Deserializes the whole prefs blob on every call and returns the item of the first slot
		/// whose key matches. string.Equals is ordinal, and a null key matches a slot with a null
		/// key. Returns null when the blob, its slots or the key are missing.
		/// </summary>
		vim.ProjectPrefsBlob.Item getPrefs(string key)
		{
			vim.ProjectPrefsBlob.Item res = null;
			try_transaction_rollback(dbc => {
				var data = ParamAsBlob(db.ProjectParamType.prefs);
				if (data != null)
				{
					vim.ProjectPrefsBlob prefs = vim.ProjectPrefsBlob.Deserialize(data);
					if (prefs != null && prefs.slots != null)
					{
						foreach (var slot in prefs.slots)
						{
							if (string.Equals(key, slot.key))
							{
								res = slot.item;
								break;
							}
						}
					}
				}

				return ResultInfo.Ok;
			});
			return res;
		}
		/// <summary>
		/// Does read, change and write inside one commit transaction. A blob that fails to
		/// deserialize is logged and replaced by an empty set of slots, so the old slots are lost
		/// on the next write.
		/// </summary>
		void updatePrefs(string key, Action<vim.ProjectPrefsBlob.Item> update)
		{
			try_transaction_commit(dbc => {
				var data = ParamAsBlob(db.ProjectParamType.prefs);
				vim.ProjectPrefsBlob prefs = null;
				if (data != null)
				{
					try
					{
						prefs = vim.ProjectPrefsBlob.Deserialize(data);
						if (prefs.slots == null)
							prefs.slots = new List<vim.ProjectPrefsBlob.Slot>();
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());
						prefs = null;
					}
				}
				if (prefs == null)
				{
					prefs = new vim.ProjectPrefsBlob
					{
						slots = new List<vim.ProjectPrefsBlob.Slot>()
					};
				}
				vim.ProjectPrefsBlob.Item item = null;
				foreach (var slot in prefs.slots)
				{
					if (string.Equals(key, slot.key))
					{
						item = slot.item;
						break;
					}
				}
				// A new item is passed to the callback first and appended as a slot afterwards. An
				// existing item is changed in place, and its other fields are kept.
				bool needAdd = item == null;
				if (needAdd)
					item = new vim.ProjectPrefsBlob.Item();

				update(item);

				if (needAdd)
					prefs.slots.Add(new vim.ProjectPrefsBlob.Slot()
					{
						key = key,
						item = item
					});

				data = vim.ProjectPrefsBlob.SerializeToBytes(prefs);
				// The ParamSet result becomes the transaction's result.
				return ParamSet(db.ProjectParamType.prefs, data);
			});
		}
		/// <summary>
		/// Does nothing when the blob is missing, unreadable or has no slots, or when the key is
		/// absent. Only the first slot with the key is removed.
		/// </summary>
		public void DeletePrefsKey(string key)
		{
			try_transaction_commit(dbc => {
				var data = ParamAsBlob(db.ProjectParamType.prefs);
				vim.ProjectPrefsBlob prefs = null;
				if (data != null)
				{
					try
					{
						prefs = vim.ProjectPrefsBlob.Deserialize(data);
						if (prefs.slots == null)
							prefs = null;
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());
						prefs = null;
					}
				}

				if (prefs == null)
					return ResultInfo.Ok;

				vim.ProjectPrefsBlob.Slot slot = null;
				foreach (var child in prefs.slots)
				{
					if (string.Equals(key, child.key))
					{
						slot = child;
						break;
					}
				}
				if (slot == null)
					return ResultInfo.Ok;

				prefs.slots.Remove(slot);

				data = vim.ProjectPrefsBlob.SerializeToBytes(prefs);
				return ParamSet(db.ProjectParamType.prefs, data);
			});
		}

		/// <summary>
		/// True only when a slot with the key exists, whatever value it holds.
		/// </summary>
		public bool HasPrefsKey(string key)
		{
			var item = getPrefs(key);
			return (item != null);
		}

		/// <summary>
		/// The default is returned only when the key is absent. A present key returns as_string
		/// even when the key was written by another setter.
		/// </summary>
		public string GetPrefsString(string key, string defaultValue)
		{
			var item = getPrefs(key);
			if (item != null)
				return item.as_string;
			return defaultValue;
		}

		public string GetPrefsString(string key)
		{
			return GetPrefsString(key, null);
		}

		/// <summary>
		/// Creates the key if it is missing and replaces only as_string. The other typed setters
		/// below work the same way, each on its own field.
		/// </summary>
		public void SetPrefsString(string key, string value)
		{
			updatePrefs(key, (item) => {
				item.as_string = value;
			});
		}

		/// <summary>
		/// Like the other typed getters, the default is used only for an absent key. A present key
		/// returns the item's as_int field.
		/// </summary>
		public int GetPrefsInt(string key, int defaultValue)
		{
			var item = getPrefs(key);
			if (item != null)
				return item.as_int;
			return defaultValue;
		}
		public int GetPrefsInt(string key)
		{
			return GetPrefsInt(key, 0);
		}

		public void SetPrefsInt(string key, int value)
		{
			updatePrefs(key, (item) => {
				item.as_int = value;
			});
		}

		public float GetPrefsFloat(string key, float defaultValue)
		{
			var item = getPrefs(key);
			if (item != null)
				return item.as_float;
			return defaultValue;
		}
		public float GetPrefsFloat(string key)
		{
			return GetPrefsFloat(key, 0);
		}

		public void SetPrefsFloat(string key, float value)
		{
			updatePrefs(key, (item) => {
				item.as_float = value;
			});
		}

		public long GetPrefsInt64(string key, long defaultValue)
		{
			var item = getPrefs(key);
			if (item != null)
				return item.as_int64;
			return defaultValue;
		}
		public long GetPrefsInt64(string key)
		{
			return GetPrefsInt64(key, 0);
		}

		public void SetPrefsInt64(string key, long value)
		{
			updatePrefs(key, (item) => {
				item.as_int64 = value;
			});
		}

		public double GetPrefsDouble(string key, double defaultValue)
		{
			var item = getPrefs(key);
			if (item != null)
				return item.as_double;
			return defaultValue;
		}
		public double GetPrefsDouble(string key)
		{
			return GetPrefsDouble(key, 0);
		}

		public void SetPrefsDouble(string key, double value)
		{
			updatePrefs(key, (item) => {
				item.as_double = value;
			});
		}

		public byte[] GetPrefsBytes(string key, byte[] defaultValue)
		{
			var item = getPrefs(key);
			if (item != null)
				return item.as_bytes;
			return defaultValue;
		}
		public byte[] GetPrefsBytes(string key)
		{
			return GetPrefsBytes(key, null);
		}

		public void SetPrefsBytes(string key, byte[] value)
		{
			updatePrefs(key, (item) => {
				item.as_bytes = value;
			});
		}

		/// <summary>
		/// The stored list is returned as-is from the freshly deserialized blob, so changing it
		/// does not change the stored preferences.
		/// </summary>
		public List<string> GetPrefsListStrings(string key, List<string> defaultValue)
		{
			var item = getPrefs(key);
			if (item != null)
				return item.as_list_strings;
			return defaultValue;
		}
		public List<string> GetPrefsListStrings(string key)
		{
			return GetPrefsListStrings(key, null);
		}

		public void SetPrefsListStrings(string key, List<string> value)
		{
			updatePrefs(key, (item) => {
				item.as_list_strings = value;
			});
		}
		#endregion //prefs
	}

}
