/*
 * Exchanges project settings-transfer data with a web service: Request objects turn the chosen
 * per-category actions and conflict policies into JSON, and Responce objects read per-category
 * rights back out of the service's reply. Each async method sends its parameters through
 * Web.RequestTryAsync, using the project reference's bucket name as the project id. It wraps the
 * reply only when the call reports success and returned data, and otherwise yields null beside the
 * ResultInfo. The reply is disposed once parsed. The obsolete callback methods run the matching
 * async method on a pool task and hand its result to the UI synchronization context.
 */
using System;

using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using vim;
using vim.AppOp;


namespace amazon.lib
{
	/// <summary>
	/// Перенос настроек в проекте
	/// </summary>
	public static class TransferSettings
	{
        public class Responce
        {
            /// <summary>
            /// Values 0 to 3 are the numbers fromJson accepts from the service; NO_LICENSE has no
            /// case there, so parsing never produces it.
            /// </summary>
            public enum Right
            {
                DENY = 0,
                ALLOW = 1,
                ALLOW_ONLY_YOURS = 2,
                ALLOW_ONLY_PUBLIC = 3,
                // not sent by the service: the viewer's mark for an option its licence doesn't cover
                NO_LICENSE = 4
            }

			public string UUID { get; private set; }
			public Right Members { get; private set;}
			public Right FilterPresets { get; private set;}
			public Right Tags { get; private set;}
            public Right StampsTemplates { get; private set;}
			public Right ClashSyncs { get; private set;}
			public Right Dashboards { get; private set;}
			public Right Reports { get; private set;}
			public Right SearchSets { get; private set;}
			public Right FavoritePropertySet { get; private set;}
			public Right CustomPropertySet { get; private set; }
			public Right Viewpoints { get; private set;}
			public Right AppearSets { get; private set;}
			public Right IssueWorkflows { get; private set;}

            /// <summary>
            /// Looks up one key and maps its integer to a Right; when the lookup fails or the
            /// number is outside 0 to 3 (for example 4 or -1), the result stays DENY.
            /// </summary>
            private Right fromJson(JsonElement json, string key)
            {
                var result = Right.DENY;

                if (json.TryGetValue(key, out int num))
                {
                    switch (num)
                    {
                        case 0:result = Right.DENY;break;
                        case 1: result = Right.ALLOW; break;
                        case 2: result = Right.ALLOW_ONLY_YOURS; break;
                        case 3: result = Right.ALLOW_ONLY_PUBLIC; break;
                    }
                }

                return result;
            }

			/// <summary>
			/// Every right is copied out of the element here, so the Responce keeps no reference to
			/// it once the caller disposes the reply; uuid is null when built by NewProjectAsync.
			/// </summary>
			public Responce(string uuid,  JsonElement json)
			{
                UUID = uuid;
                Members = fromJson(json, "members");
				FilterPresets = fromJson(json, "filterPresets");
				Tags = fromJson(json, "tags");
				StampsTemplates = fromJson(json, "stampsTemplates");
				ClashSyncs = fromJson(json, "clashSyncs");
				Dashboards = fromJson(json, "dashboards");
				Reports = fromJson(json, "reports");
				SearchSets = fromJson(json, "searchSets");
                FavoritePropertySet = fromJson(json, "favoritePropertySet");
				CustomPropertySet = fromJson(json, "customPropertySet");
				Viewpoints = fromJson(json, "viewpoints");
				AppearSets = fromJson(json, "appearSets");
				IssueWorkflows = fromJson(json, "issueWorkflows");
			}
		}

		public class Request
		{
			/// <summary>
			/// Sent as plain numbers by ToJson, so ONLY_PUBLIC goes out as 3; the numbering lines
			/// up with Responce.Right (NONE/DENY 0, ALL/ALLOW 1 and so on).
			/// </summary>
			public enum Act
			{
				NONE = 0,
				ALL = 1,
				ONLY_MY = 2,
				ONLY_PUBLIC = 3
			}
			public enum MembersConflictEnum
			{
				RECEIVER_ROLES = 0,
				DONOR_ROLES = 1
			}
			public enum MembersExistEnum
			{
				KEEP = 0,
				REMOVE = 1
			}
			public enum ConflictEnum
			{
				KEEP_BOTH = 0,
				REPLACE = 1
			}

			public string UUID { get; set; }
			public Act Members { get; set; }
			public MembersConflictEnum MembersConflict { get; set; }
			public MembersExistEnum MembersExist { get; set; }
			public Act FilterPresets { get; set; }
			public ConflictEnum FilterPresetsConflict { get; set; }
			public Act Tags { get; set; }
			public Act StampsTemplates { get; set; }
			public ConflictEnum StampsTemplatesConflict { get; set; }
			public Act ClashSync { get; set; }
			public Act Dashboards { get; set; }
			public ConflictEnum DashboardsConflict { get; set; }
			public Act Reports { get; set; }
			public ConflictEnum ReportsConflict { get; set; }
			public Act SearchSets { get; set; }
			public ConflictEnum SearchSetsConflict { get; set; }
			public Act FavoritePropertySet { get; set; }
			public ConflictEnum FavoritePropertySetConflict { get; set; }
			public Act CustomPropertySet { get; set; }
			public ConflictEnum CustomPropertySetConflict { get; set; }
			public Act Viewpoints { get; set; }
			public ConflictEnum ViewpointsConflict { get; set; }
			public Act AppearSets { get; set; }
			public ConflictEnum AppearSetsConflict { get; set; }
			public Act IssueWorkflows { get; set; }

			/// <summary>
			/// Produces one project object for the array that RequestAsync builds; Tags, ClashSync
			/// and IssueWorkflows have no conflict policy, so they have no matching conflict key.
			/// </summary>
			public LitJson.JsonData ToJson()
			{
				var res = new LitJson.JsonData();

				res["projectUuid"] = UUID;
				res["members"] = (int)Members;
				res["membersConflict"] = (int)MembersConflict;
				// The wire key is "membersExists", with a trailing s that the property name lacks.
				res["membersExists"] = (int)MembersExist;
				res["filterPresets"] = (int)FilterPresets;
				res["filterPresetsConflict"] = (int)FilterPresetsConflict;
				res["tags"] = (int)Tags;
				res["stampsTemplates"] = (int)StampsTemplates;
				res["stampsTemplatesConflict"] = (int)StampsTemplatesConflict;
				// The wire key is plural "clashSyncs" although the property is ClashSync.
				res["clashSyncs"] = (int)ClashSync;
				res["dashboards"] = (int)Dashboards;
				res["dashboardsConflict"] = (int)DashboardsConflict;
				res["reports"] = (int)Reports;
				res["reportsConflict"] = (int)ReportsConflict;
				res["searchSets"] = (int)SearchSets;
				res["searchSetsConflict"] = (int)SearchSetsConflict;
				res["favoritePropertySet"] = (int)FavoritePropertySet;
				res["favoritePropertySetConflict"] = (int)FavoritePropertySetConflict;
				res["customPropertySet"] = (int)CustomPropertySet;
				res["customPropertySetConflict"] = (int)CustomPropertySetConflict;
				res["viewpoints"] = (int)Viewpoints;
				res["viewpointsConflict"] = (int)ViewpointsConflict;
				res["appearSets"] = (int)AppearSets;
				res["appearSetsConflict"] = (int)AppearSetsConflict;
				res["issueWorkflows"] = (int)IssueWorkflows;

				return res;
			}
		}
		
		
		/// <summary>
		/// Создать новый проект с настройками переноса
		/// </summary>
		[Obsolete("Use NewProjectAsync")]
		public static void RequestNewProject(ralveto.ProjectReference prjRef, string license_uuid, Action<ResultInfo, Responce> answer)
		{
			// The returned task is not kept, so the caller returns at once and learns the outcome
			// only through answer.
			Task.Run(async () =>
			{
				var (r, res) = await NewProjectAsync(ResourceGuard.App.NewContext("RequestNewProject"), prjRef, license_uuid).ConfigureAwait(false);

				if (answer != null)
				{
					// Resumes on the UI context before invoking answer, so the callback may touch
					// UI objects.
					await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);

					answer(r, res);
				}
			});
		}

        /// <summary>
        /// Создать новый проект с настройками переноса
        /// </summary>
		public static async Task<(ResultInfo, Responce)> NewProjectAsync(Context ctx, ralveto.ProjectReference prjRef, string license_uuid)
		{
			// The parameter array alternates names and values: the project-id tag with the bucket
			// name, then "license_uuid" with the given licence id.
			var (r, res) = await Web.RequestTryAsync(ctx, Web.Methods.projectTransferSettingsNewProject, new string[] { Web.PROJECT_ID_TAG, prjRef.BucketName, "license_uuid", license_uuid }).ConfigureAwait(false);
			Responce result = null;

			if (r.IsOk && res != null)
			{
				// The reply is not keyed by project here, so the Responce gets no UUID.
				result = new Responce(null, res.Data);
			}

			// Safe to release here because the Responce constructor has already copied every value
			// it needs.
			res?.Dispose();

			return (r, result);
		}

		/// <summary>
		/// Перенести настройки между проектами
		/// </summary>
        [Obsolete("Use RequestAsync")]
		public static void RequestRequest(ralveto.ProjectReference prjRef, List<Request> projectRequests, Action<ResultInfo, List<Responce>> answer)
		{
			Task.Run(async () =>
			{
				var (r, res) = await RequestAsync(ResourceGuard.App.NewContext("RequestRequest"), prjRef, projectRequests).ConfigureAwait(false);

				if (answer != null)
				{
					await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);

					answer(r, res);
				}
			});
		}

		/// <summary>
		/// Перенести настройки между проектами
		/// </summary>
		public static async Task<(ResultInfo, List<Responce>)> RequestAsync(Context ctx, ralveto.ProjectReference prjRef, List<Request> projectRequests)
		{
            // Serializes each Request separately and joins the results into one JSON array string;
            // an empty list gives "[]", and a null list throws at Count.
            var sb = new StringBuilder();

            sb.Append("[");

            var cnt = projectRequests.Count;

            for (var i = 0; i < cnt; i++)
			{
                sb.Append(LitJson.JsonMapper.ToJson(projectRequests[i].ToJson()));

                // Puts a comma after every element except the last, so three requests give
                // "[a,b,c]" and one gives "[a]".
                if(cnt > 1 && i < cnt - 1)
				{
					sb.Append(",");
                }
            }

            sb.Append("]");

			var (r, res) = await Web.RequestTryAsync(ctx, Web.Methods.projectTransferSettingsRequest, new string[] { Web.PROJECT_ID_TAG, prjRef.BucketName, "projects",
                sb.ToString()}).ConfigureAwait(false);

            List<Responce> result = null;

			if (r.IsOk && res != null)
			{
				result = new List<Responce>();

				var data = res.Data;

				// Walks the request list rather than the reply, so results keep request order, and
				// a UUID missing from the reply is skipped, which can leave the list shorter than
				// the input.
				foreach (var pr in projectRequests)
				{
					if (data.TryGetValue(pr.UUID, out JsonElement json))
					{
						result.Add(new Responce(pr.UUID, json));
					}
				}
			}

			res?.Dispose();

			return (r, result);
		}

		/// <summary>
		/// Показать настройки в проекте
		/// </summary>
		[Obsolete("Use ShowAsync")]
		public static void RequestShow(ralveto.ProjectReference prjRef, List<string> RequestShow, Action<ResultInfo, List<Responce>> answer)
		{
			Task.Run(async () =>
			{
				var (r, res) = await ShowAsync(ResourceGuard.App.NewContext("RequestShow"), prjRef, RequestShow).ConfigureAwait(false);

				if (answer != null)
				{
					await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);

					answer(r, res);
				}
			});
		}

		/// <summary>
		/// Показать настройки в проекте
		/// </summary>
		public static async Task<(ResultInfo, List<Responce>)> ShowAsync(Context ctx, ralveto.ProjectReference prjRef, List<string> projectUUIDs)
		{
			// The UUID list is sent as a JSON array string under "uuids".
			var (r, res) = await Web.RequestTryAsync(ctx, Web.Methods.projectTransferSettingsShow, new string[] { Web.PROJECT_ID_TAG, prjRef.BucketName, "uuids",
				LitJson.JsonMapper.ToJson(projectUUIDs)}).ConfigureAwait(false);

			List<Responce> result = null;

			if (r.IsOk && res != null)
			{
                result = new List<Responce>();

                var data = res.Data;

                // As in RequestAsync, only UUIDs present in the reply produce an entry, in input
                // order.
                foreach (var puuid in projectUUIDs)
                {
                    if (data.TryGetValue(puuid, out JsonElement json))
                    {
                        result.Add(new Responce(puuid, json));
                    }
                }
            }

            res?.Dispose();

			return (r, result);
		}
	}
}
