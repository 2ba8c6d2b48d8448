/*
 * Wraps server calls for SSO license setup, license access roles, project save and project
 * listing, plus a few shared-state helpers, as static members of a partial class. Most
 * callback-taking public entry points start a private async wrapper only when the callback is
 * non-null. That wrapper creates a context from ResourceGuard.App, awaits a worker with
 * ConfigureAwait(false) so parsing runs off the UI thread, then switches to the UI synchronization
 * context before calling back. The workers share one shape: derive a child context, build
 * Parameters, log the request under supervisor decorations, run ExecuteAsync, log the response
 * with its status code, then on success parse attributes or JSON from the response data. When the
 * response shape does not match, the worker replaces its ResultInfo with the bad-response result.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using amazon.lib.db;
using System.Text.Json;
using vim;
using vim.AppOp;
using vim.WorkersQueue;
using System.Globalization;
using System.Security.Cryptography;
using amazon.lib;

namespace amazon.lib {
    public static partial class RevisionControl
    {
        #region Login - Rev6
        /// <summary>
        /// Returns null rather than a Task when answer is null, so no request is sent; awaiting
        /// that null result would throw, so callers that may pass null must test the return value
        /// first.
        /// </summary>
        public static Task Request_SsoLicenseInit( Action<ResultInfo, string> answer, string license) {
            if (answer is object)
                return Request_SsoLicenseInitAsync(license, answer);
            return null;
        }
        private static async Task Request_SsoLicenseInitAsync(string license, Action<ResultInfo, string> answer ) {
            // The worker resumes on a pool thread because of ConfigureAwait(false); the context
            // name given here labels every log line of this request.
            var (info, url) = await RequestSsoLicenseInitAsync(ResourceGuard.App.NewContext("RequestSsoLicenseInit"), license).ConfigureAwait(false);
            if (answer is object) {
                // Switching to the UI synchronization context before the callback lets the
                // receiver touch UI state; info and url are already computed on the pool thread.
                await AsyncUtil.SynchronizationContextUI;
                answer(info, url);
            }
        }
        #endregion




        #region Licence Roles - Rev6
        
        /// <summary>
        /// Passes licenseId back through the callback alongside the headers so a receiver handling
        /// several licenses can tell which one the list belongs to.
        /// </summary>
        private static async Task Request_LicenseRoleListAsync(int licenseId, Action<ResultInfo, int, List<EdAccessRoleHeader>> answer) {
            var (info, accessRole) = await GetLicenseRoleListAsync(ResourceGuard.App.NewContext("Request_LicenseRoleList"), licenseId).ConfigureAwait(false);
            if (answer is object) {
                await AsyncUtil.SynchronizationContextUI;
                answer(info, licenseId, accessRole);
            }
        }



        /// <summary>
        /// The returned role gets its id and name from role_header, not from the server body, so
        /// the header passed here decides what the callback shows.
        /// </summary>
        private static async Task Request_LicenseRoleAsync(int licenseId, EdAccessRoleHeader role_header, Action<ResultInfo, EdAccessRole> answer) {
            var (info, edAccessRole) = await GetLicenseRoleAsync(ResourceGuard.App.NewContext("Request_LicenseRole"), licenseId, role_header).ConfigureAwait(false);
            if (answer is object) {
                await AsyncUtil.SynchronizationContextUI;
                answer(info, edAccessRole);
            }
        }

        /// <summary>
        /// The callback receives the freshly built result role, which carries only the
        /// server-assigned id, not the role that was passed in.
        /// </summary>
        private static async Task Request_LicenseRoleCreateAsync( int licenseId, EdAccessRole role, Action<ResultInfo, EdAccessRole> answer) {
            var (info, res_role) = await LicenseRoleCreateAsync(ResourceGuard.App.NewContext("Request_LicenseRoleCreate"), licenseId, role).ConfigureAwait(false);
            if (answer is object) {
                await AsyncUtil.SynchronizationContextUI;
                answer(info, res_role);
            }
        }


        /// <summary>
        /// Edit yields only a status, so the callback gets back the same role object the caller
        /// supplied, whether or not the edit succeeded.
        /// </summary>
        private static async Task Request_LicenseRoleEditAsync(int licenseId, EdAccessRole role, Action<ResultInfo, EdAccessRole> answer) {
            var info = await LicenseRoleEditAsync(ResourceGuard.App.NewContext("Request_LicenseRoleEdit"), licenseId, role).ConfigureAwait(false);
            if (answer is object) {
                await AsyncUtil.SynchronizationContextUI;
                answer(info, role);
            }
        }


        /// <summary>
        /// Same null-callback rule as the other entry points; a null answer gives a null Task and
        /// nothing is sent.
        /// </summary>
        public static Task Request_LicenseRoleMigrate(int licenseId, int role_id, int migrate_id, Action<ResultInfo> answer) {
            if (answer is object)
                return Request_LicenseRoleMigrateAsync(licenseId, role_id, migrate_id, answer);
            return null;
        }
        private static async Task Request_LicenseRoleMigrateAsync(int licenseId, int role_id, int migrate_id, Action<ResultInfo> answer) {
            // Negative ids make LicenseRoleMigrateAsync throw before any request; the exception
            // faults this task and answer is never called.
            var info = await LicenseRoleMigrateAsync(ResourceGuard.App.NewContext(), licenseId, role_id, migrate_id).ConfigureAwait(false);
            if (answer is object) {
                await AsyncUtil.SynchronizationContextUI;
                answer(info);
            }
        }



        #endregion






        #region Root  Login - Rev6
        /// <summary>
        /// Checks the SSO license state; with a null callback nothing is sent and null is returned.
        /// </summary>
        public static Task Request_SsoLicenseCheck(Action<ResultInfo> answer) {
            if (answer is object)
                return Request_SsoLicenseCheckAsync(answer);
            return null;
        }
        private static async Task Request_SsoLicenseCheckAsync(Action<ResultInfo> answer) {
            // Only the ResultInfo is passed on, since the check request yields no payload.
            var info = await RequestSsoLicenseCheckAsync(ResourceGuard.App.NewContext("RequestSsoLicenseCheck")).ConfigureAwait(false);
            if (answer is object) {
                await AsyncUtil.SynchronizationContextUI;
                answer(info);
            }
        }

        /// <summary>
        /// Sends the SsoInit action with the license as its only parameter and expects the result
        /// string in response attribute 1; on any failure the returned url stays empty. Args is
        /// built without the context and ExecuteAsync gets true as its third argument, as in the
        /// other SSO call and the save.
        /// </summary>
        private static async Task<(ResultInfo, string)> RequestSsoLicenseInitAsync(LocalContext context, string license) {
            var (localContext, request) = (context.NewContext(), Parameters.None(Action.SsoInit, "license", license));

            // The whole using chain runs only when Supervisor is truthy, and the License
            // decoration is disposed right after the single Log call, so it tags only this request
            // log.
            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("License", license))
                    Log(localContext, logger => logger.Request(WSrv, WCl, request));

            var args = new Args();
            var (info, response) = await ExecuteAsync(request, args, true).ConfigureAwait(false);
            string url = string.Empty;

            // The status code is attached as a decoration, and the response body is logged only
            // when response.Available is set, which keeps failed transport calls from logging an
            // empty response.
            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("ResultCode", info.StatusCode.ToString()))
                    if (response.Available)
                        Log(localContext, logger => logger.Response(WSrv, WCl, response));

            // The else binds to the inner if, so only a successful reply without a string in
            // attribute 1 becomes a bad-response result; a failed reply keeps the ResultInfo from
            // ExecuteAsync.
            if (info.Success)
                if (AtributeWithValue(response, 1, typeof(string)) is string url_data)
                    url = url_data;
                else
                    info = new ResultInfo(Result.AmazonBadResponse, null, localContext.ErrorId(7, Result.AmazonBadResponse.ToString()));

            return (info, url);
        }

        /// <summary>
        /// Lists role headers for a license. A successful reply must carry exactly one fixed-length
        /// attribute, whose JSON body holds a roles array; each role contributes its id and at most
        /// one attribute as the name.
        /// </summary>
        private static async Task<(ResultInfo, List<EdAccessRoleHeader>)> GetLicenseRoleListAsync(LocalContext context, int licenseId) {
            var (localContext, request) = (context.NewContext(), Parameters.None(Action.LicenseRoleList, "license_id", licenseId));

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("License", licenseId))
                    Log(localContext, logger => logger.Request(WSrv, WCl, request));

            var args = new Args(localContext);
            var (info, response) = await ExecuteAsync(request, args).ConfigureAwait(false);
            var roles = new List<EdAccessRoleHeader>();

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("ResultCode", info.StatusCode.ToString()))
                    if (response.Available)
                        Log(localContext, logger => logger.Response(WSrv, WCl, response));

            if (info.Success) {
                // i starts at attribute index 1 and is advanced by reference; o keeps
                // response.Offset as it was before the attribute scan, and the JSON span starts at
                // o minus the offset after the scan.
                var (i, o) = (1, response.Offset);
                var atr_count = FixedLengthAttributeList(response, ref i);

                if (atr_count == 1) {
                    try {
                        // Deserializes through the source-generated Json_LicenseRoleListContext,
                        // so the JSON shape is fixed by that context's type rather than resolved
                        // by reflection.
                        var roles_enumerable = JsonSerializer.Deserialize<Json_LicenseRoleList>(response.Data.AsSpan(o - response.Offset), Json_LicenseRoleListContext.Default.Json_LicenseRoleList);
                        foreach (var item in roles_enumerable.roles) {
                            var att_list = item.attributes.ToList();

                            // Example: a role with no attributes gets an empty name, a role with
                            // one attribute uses it as the name, and a role with two or more
                            // aborts the whole parse.
                            switch (att_list.Count) {
                                case 0: roles.Add(new EdAccessRoleHeader(item.id, "")); break;
                                case 1: roles.Add(new EdAccessRoleHeader(item.id, att_list[0])); break;
                                // This throw is caught by the catch below and turns into a
                                // bad-response result, while roles keeps any headers added before
                                // the offending entry.
                                default: throw localContext.Exception(8, Result.AmazonBadStructure);
                            }
                        }
                    } catch {
                        // The bare catch also covers a null body or a null roles or attributes
                        // collection, so every malformed JSON case ends in the same bad-response
                        // result.
                        info = new ResultInfo(Result.AmazonBadResponse, null, localContext.ErrorId(7, Result.AmazonBadResponse.ToString()));
                    }
                } else
                    info = new ResultInfo(Result.AmazonBadResponse, null, localContext.ErrorId(7, Result.AmazonBadResponse.ToString()));
            }

            return (info, roles);
        }

        /// <summary>
        /// Loads one role's full definition. A successful reply must carry exactly seven
        /// fixed-length attributes; any other count is treated as a bad response, and role stays a
        /// new empty EdAccessRole.
        /// </summary>
        private static async Task<(ResultInfo, EdAccessRole)> GetLicenseRoleAsync(LocalContext context, int licenseId, EdAccessRoleHeader role_header) {
            var (localContext, request) = (context.NewContext(), Parameters.None(Action.LicenseRole, "license_id", licenseId, "role_id", role_header.id));

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("License", licenseId))
            using (localContext.Supervisor.NewDecoration("Role_Id", role_header.id))
                using (localContext.Supervisor.NewDecoration("Role_Name", role_header.name))
                    Log(localContext, logger => logger.Request(WSrv, WCl, request));

            var args = new Args(localContext);
            var (info, response) = await ExecuteAsync(request, args).ConfigureAwait(false);
            var role = new EdAccessRole();

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("ResultCode", info.StatusCode.ToString()))
                    if (response.Available)
                        Log(localContext, logger => logger.Response(WSrv, WCl, response));

            if (info.Success) {
                var (i, o) = (1, response.Offset);
                var atr_count = FixedLengthAttributeList(response, ref i);

                if (atr_count == 7) {
                    try {
                        // The body is read through EdAccessRoleContext, and the header's id and
                        // name then overwrite whatever the JSON set for role_id and role_name.
                        role = JsonSerializer.Deserialize<EdAccessRole>(response.Data.AsSpan(o - response.Offset), EdAccessRoleContext.Default.EdAccessRole);
                        role.role_id = role_header.id;
                        role.role_name = role_header.name;
                        // active is derived, not sent: a status of 0 yields true, and any other
                        // value, such as 2, yields false.
                        role.active = (role.status == 0);
                    } catch {
                        // Any deserialization failure keeps the role object as it stood before the
                        // failure and reports a bad response.
                        info = new ResultInfo(Result.AmazonBadResponse, null, localContext.ErrorId(7, Result.AmazonBadResponse.ToString()));
                    }
                } else
                    info = new ResultInfo(Result.AmazonBadResponse, null, localContext.ErrorId(7, Result.AmazonBadResponse.ToString()));
            }

            return (info, role);
        }

        /// <summary>
        /// Creates a role by sending an EdAccessRoleRequest built from role as the JSON body, with
        /// license_id and role_name as attributes; the reply must carry the new id as an int in
        /// attribute 1.
        /// </summary>
        private static async Task<(ResultInfo, EdAccessRole)> LicenseRoleCreateAsync(LocalContext context, int licenseId, EdAccessRole role) {
            var data = JsonSerializer.Serialize(new EdAccessRoleRequest(role), EdAccessRoleRequestContext.Default.EdAccessRoleRequest);
            // Parameters.Fixed carries the serialized body, while the SSO and list calls use
            // Parameters.None, which has no body argument.
            var (localContext, request) = (context.NewContext(), Parameters.Fixed(Action.LicenseRoleCreate, data, "license_id", licenseId, "role_name", role.role_name));

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("License", licenseId))
                    using (localContext.Supervisor.NewDecoration("Role_Name", role.role_name))
                        Log(localContext, logger => logger.Request(WSrv, WCl, request));

            var args = new Args(localContext);
            var (info, response) = await ExecuteAsync(request, args).ConfigureAwait(false);
            var result_role = new EdAccessRole();

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("ResultCode", info.StatusCode.ToString()))
                    if (response.Available)
                        Log(localContext, logger => logger.Response(WSrv, WCl, response));

            if (info.Success) {
                
                // Only the id is copied into result_role; its other fields keep the values of a
                // freshly constructed EdAccessRole.
                if (AtributeWithValue(response, 1, typeof(int)) is int role_id) {
                    result_role.role_id = role_id; 
                } else {
                    // The id is set to 0 explicitly when the reply lacks an int id, so callers can
                    // treat 0 as no role created.
                    result_role.role_id = 0;
                    info = new ResultInfo(Result.AmazonBadResponse, null, localContext.ErrorId(7, Result.AmazonBadResponse.ToString()));
                }
            }
            return (info, result_role);
        }





        /// <summary>
        /// Edits a role in place on the server. A role_id of 0 passes the check and only negatives
        /// are rejected, before any request or logging; the reply is returned as a bare ResultInfo
        /// with no parsing.
        /// </summary>
        private static async Task<ResultInfo> LicenseRoleEditAsync(LocalContext context, int licenseId, EdAccessRole role) {
            if (role.role_id < 0)
                throw context.Exception(136, Result.ParameterIsOutOfReason);

            var data = JsonSerializer.Serialize(new EdAccessRoleRequest(role), EdAccessRoleRequestContext.Default.EdAccessRoleRequest);
            // The role id goes as an attribute next to license_id and role_name, while the rest of
            // the role travels in the JSON body built the same way as for creation.
            var (localContext, request) = (context.NewContext(), Parameters.Fixed(Action.LicenseRoleEdit, data, "license_id", licenseId, "role_id", role.role_id, "role_name", role.role_name));

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("License", licenseId))
                    using (localContext.Supervisor.NewDecoration("Role_Id", role.role_id))
                        using (localContext.Supervisor.NewDecoration("Role_Name", role.role_name))
                            Log(localContext, logger => logger.Request(WSrv, WCl, request));

            var args = new Args(localContext);
            var (info, response) = await ExecuteAsync(request, args).ConfigureAwait(false);

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("ResultCode", info.StatusCode.ToString()))
                    if (response.Available)
                        Log(localContext, logger => logger.Response(WSrv, WCl, response));

            return info;
        }

        /// <summary>
        /// Moves a role's assignments to another role, as the parameter names suggest; role_id and
        /// migrate_id are checked for negatives with separate error codes, while licenseId is
        /// passed through unchecked.
        /// </summary>
        private static async Task<ResultInfo> LicenseRoleMigrateAsync(LocalContext context, int licenseId, int role_id, int migrate_id) {
            if (role_id < 0)
                throw context.Exception(463, Result.ParameterIsOutOfReason);
            if (migrate_id < 0)
                throw context.Exception(565, Result.ParameterIsOutOfReason);

            // All three ids travel as attributes with no body, and only the ResultInfo of the
            // reply is used.
            var (localContext, request) = (context.NewContext(), Parameters.None(Action.LicenseRoleMigrate, "license_id", licenseId, "role_id", role_id, "migrate_id", migrate_id));

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("License", licenseId))
                    using (localContext.Supervisor.NewDecoration("Role_Id", role_id))
                        using (localContext.Supervisor.NewDecoration("Migrate_Id", migrate_id))
                            Log(localContext, logger => logger.Request(WSrv, WCl, request));
            var args = new Args(localContext);
            var (info, response) = await ExecuteAsync(request, args).ConfigureAwait(false);

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("ResultCode", info.StatusCode.ToString()))
                    if (response.Available)
                        Log(localContext, logger => logger.Response(WSrv, WCl, response));

            return info;
        }





        /// <summary>
        /// Sends the SsoCheck action with no parameters; unlike the other requests, its request log
        /// carries no decoration.
        /// </summary>
        private static async Task<ResultInfo> RequestSsoLicenseCheckAsync(LocalContext context) {
            var (localContext, request) = (context.NewContext(), Parameters.None(Action.SsoCheck));

            if (localContext.Supervisor)
                    Log(localContext, logger => logger.Request(WSrv, WCl, request));
            var args = new Args();
            // Args is built without the context and true is passed to ExecuteAsync, matching the
            // SSO init call.
            var (info, response) = await ExecuteAsync(request, args, true).ConfigureAwait(false);

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("ResultCode", info.StatusCode.ToString()))
                    if (response.Available)
                        Log(localContext, logger => logger.Response(WSrv, WCl, response));

            return info;
        }
        #endregion

        #region ACL READ
        /// <summary>
        /// Completes without doing any work; both entry points below only schedule it.
        /// </summary>
        static async Task LoadProjectOperations_AsyncCS() {
            return;
        }

        /// <summary>
        /// Task.Run with an async delegate returns a task that completes when the inner task does,
        /// so awaiting this waits for the method itself.
        /// </summary>
        public static Task LoadProjectOperations_Async() => Task.Run(LoadProjectOperations_AsyncCS);
        #endregion

        #region All stuff - Save
        /// <summary>
        /// With a null callback nothing is sent and null is returned.
        /// </summary>
        public static Task Request_SaveProject( ProjectItem projectItem, ProjectRef? projectReference, Action<ResultInfo, ProjectItem, ProjectRef> answer) {
            if (answer is object)
                return Request_SaveProjectAsync(projectItem, projectReference, answer);
            return null;
        }

        private static async Task Request_SaveProjectAsync(ProjectItem projectItem, ProjectRef? projectReference, Action<ResultInfo, ProjectItem, ProjectRef> answer) {
            // The request and the callback both get the result of CloneTwoLevels, not the caller's
            // projectItem, so the callback's item is a different instance from the one passed in.
            var newProjectItem = projectItem.CloneTwoLevels();
            var (info, outRef) = await RequestSaveProjectAsync(ResourceGuard.App.NewContext(), newProjectItem, projectReference).ConfigureAwait(false);
            if (answer is object) {
                await AsyncUtil.SynchronizationContextUI;
                answer(info, newProjectItem, outRef);
            }
        }

        /// <summary>
        /// Flattens the project into the server-side record, serializes it as the request body, and
        /// on success reads back the project and vduct ids into a ProjectRef. ProjectRef.Empty is
        /// returned when the save fails or its reply cannot be parsed.
        /// </summary>
        private static async Task<(ResultInfo, ProjectRef)> RequestSaveProjectAsync(LocalContext context, ProjectItem projectItem, ProjectRef? projectReference) {
            // cl_request has no body and travels inside Args next to the body-carrying request
            // built below.
            var (localContext, cl_request) = (context.NewContext(), Parameters.None(Action.ProjectSave, "license", projectItem.LicenceId));

            // Example: a header with three files sends 2 as the file count and true as the
            // multi-file flag, while a single file sends 0 and false; a null revision comment is
            // sent as an empty string.
            var projectItem_ = new ProjectItem_Amazon(
                0, EncryptionMethod.unknown, new[] { 0, 0, 0, 0, 0 }, projectItem.LicenceId, "",
                projectItem.FileInfo.FileSize, 
                projectItem.Header.Id.ToString(), 
                projectItem.Header.Files.Count - 1,
                projectItem.Header.ChatCount,
                "",
                projectItem.Revision.RevisionComment ?? "",
                projectItem.FileInfo.FilePath.Absolute,
                new Infrastructure.ProjectHeaderAmazon(
                    projectItem.Revision.Headline,
                    projectItem.Revision.Description,
                    projectItem.Header.ProjectReferences[projectItem.Revision.VductId],
                    projectItem.Header.Files.Count >= 2,
                    projectItem.Revision.FlagChecked,
                    projectItem.Meeting.Location,
                    projectItem.Header.Geotag,
                    projectItem.Header.Scale
                )
            );

            // The record is serialized through the source-generated ProjectItem_AmazonContext, so
            // its JSON field names come from that type.
            string data2 = JsonSerializer.Serialize(projectItem_, ProjectItem_AmazonContext.Default.ProjectItem_Amazon);

            var (request, args) = (Parameters.Fixed(Action.ProjectSave, data2, "license", projectItem.LicenceId), new Args(localContext, cl_request));

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("License", projectItem.LicenceId))
                    using (localContext.Supervisor.NewDecoration("VductGuid", projectReference.ToString()))
                        Log(localContext, logger => logger.Request(WSrv, WCl, request));
            var (info, response) = await ExecuteAsync(request, args, true).ConfigureAwait(false);
            var projectReferencesAnswer = ProjectRef.Empty;

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("ResultCode", info.StatusCode.ToString()))
                    if (response.Available)
                        Log(localContext, logger => logger.Response(WSrv, WCl, response));

            // A ResultInfo in attribute 2 means the server reported its own error, and it replaces
            // info; otherwise exactly one attribute is expected.
            if (info.Success) {
                string errorId;
                if (AtributeWithValue<ResultInfo>(response, 2, out var errorInfo))
                    info = errorInfo;
                else if (response.Attributes.Count == 1) {
                    try {
                        // The span drops the last byte of Data: for 20 bytes only the first 19 are
                        // parsed. If Data is empty the length of -1 throws, and the catch below
                        // turns that into a bad response.
                        var projectPrimaryKeys = JsonSerializer.Deserialize<Json_ProjectSaveReturn>(response.Data.AsSpan(0, response.Data.Length - 1), Json_ProjectSaveReturnContext.Default.Json_ProjectSaveReturn);
                        // project_id becomes ProjectRevId and vdc_id becomes VductId; other
                        // ProjectRef fields keep their defaults.
                        projectReferencesAnswer = new ProjectRef {
                            ProjectRevId = projectPrimaryKeys.project_id,
                            VductId = projectPrimaryKeys.vdc_id,
                        };
                    } catch {
                        (errorId, info) = (localContext.ErrorId(2, "Save.2. Bad response structure"), new ResultInfo(Result.AmazonBadResponse, null, localContext.ErrorId(3, Result.AmazonBadResponse.ToString())));
                    }
                } else
                    (errorId, info) = (localContext.ErrorId(4, "Save.4. Bad response structure"), new ResultInfo(Result.AmazonBadResponse, null, localContext.ErrorId(5, Result.AmazonBadResponse.ToString())));
            }
            return (info, projectReferencesAnswer);
        }

        #endregion

        #region All stuff - Load
        /// <summary>
        /// Lists the project revisions for a license; with a null callback nothing is sent and null
        /// is returned.
        /// </summary>
        public static Task Request_ProjectList(int licenseId, Action<ResultInfo, List<Prj4_Revision>> answer) {
            if (answer is object)
                return Request_ProjectListAsync(licenseId, answer);
            return null;
        }

        private static async Task Request_ProjectListAsync(int licenseId, Action<ResultInfo, List<Prj4_Revision>> answer) {
            // The context is unnamed here, unlike the role and SSO requests.
            var (info, options) = await RequestProjectListAsync(ResourceGuard.App.NewContext(), licenseId).ConfigureAwait(false);
            if (answer is object) {
                await AsyncUtil.SynchronizationContextUI;
                answer(info, options);
            }
        }

        public static Task LoadProjectOperations(int licenseId) => Task.Run(() => LoadProjectOperations_AsyncCS().RunAsync());
        /// <summary>
        /// Lists project revisions for a license. The sent request carries an empty body while
        /// cl_request rides in Args, and the reply's JSON array becomes Prj4_Revision items through
        /// ToRevision.
        /// </summary>
        private static async Task<(ResultInfo, List<Prj4_Revision>)> RequestProjectListAsync(LocalContext context, int licenseId) {
            var (localContext, cl_request) = (context.NewContext(), Parameters.None(Action.ProjectList, "license", licenseId));
            var request = Parameters.Fixed(Action.ProjectList, Array.Empty<byte>(), "license", licenseId);

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("License", licenseId))
                    Log(localContext, logger => logger.Request(WSrv, WCl, request));

            var args = new Args(localContext, cl_request);
            var (info, response) = await ExecuteAsync(request, args).ConfigureAwait(false);
            var list = new List<Prj4_Revision>();

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("ResultCode", info.StatusCode.ToString()))
                    if (response.Available)
                        Log(localContext, logger => logger.Response(WSrv, WCl, response));

            if (info.Success) {
                string errorId;
                // A server error object in attribute 2 wins over the list; in that case list stays
                // empty.
                if (AtributeWithValue<ResultInfo>(response, 2, out var errorInfo))
                    info = errorInfo;
                else if (response.Attributes.Count == 1) {
                    try {
                        var (i, o) = (1, response.Offset);
                        var atr_count = FixedLengthAttributeList(response, ref i);
                        // The list is deserialized through ListProjectRevJsonContext starting at
                        // the span offset computed from the attribute scan.
                        var projects = JsonSerializer.Deserialize<List<ProjectRevJson>>(response.Data.AsSpan(o - response.Offset), ListProjectRevJsonContext.Default.ListProjectRevJson);
                        

                        lock(list) {
                            foreach (var prj in projects) {

                                DateTime rev_created = DateTime.MinValue;
                                // A null created value, or one that fails to parse under the
                                // invariant culture, leaves DateTime.MinValue instead of failing
                                // the whole list.
                                if (prj.created != null)
                                    if (DateTime.TryParse(prj.created, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                                        rev_created = dt;

                               
                                    // Each entry is added in the server's order, so the callback
                                    // sees revisions as the server sent them.
                                    list.Add(ToRevision(prj, rev_created));
                            }
                        }
                    } catch (Exception e) {
                        // Any parse or conversion failure returns at once with Result.Error, the
                        // exception message, the exception itself, and the entries converted
                        // before the failure.
                        return (new ResultInfo(Result.Error, e.Message, e), list);
                    }
                } else
                    (errorId, info) = (localContext.ErrorId(4, "Save.4. Bad response structure"), new ResultInfo(Result.AmazonBadResponse, null, localContext.ErrorId(5, Result.AmazonBadResponse.ToString())));
            }
            return (info, list);
        }


        public static Task Request_ProjectLastUpdated(int licenseId, Action<ResultInfo, List<Prj4_Revision>> answer) {
            if (answer is object)
                return Request_ProjectLastUpdatedAsync(licenseId, answer);
            return null;
        }

        private static async Task Request_ProjectLastUpdatedAsync(int licenseId, Action<ResultInfo, List<Prj4_Revision>> answer) {
            var (info, options) = await RequestProjectLastUpdatedAsync(ResourceGuard.App.NewContext(), licenseId).ConfigureAwait(false);
            if (answer is object) {
                await AsyncUtil.SynchronizationContextUI;
                answer(info, options);
            }
        }

        /// <summary>
        /// Lists recently updated revisions. The reply is first read as a JSON date and, only when
        /// that fails, as the project list used by the other listing requests.
        /// </summary>
        private static async Task<(ResultInfo, List<Prj4_Revision>)> RequestProjectLastUpdatedAsync(LocalContext context, int licenseId) {
            var (localContext, cl_request) = (context.NewContext(), Parameters.None(Action.ProjectLast, "license", licenseId));
            // The same extra long attribute is appended to both cl_request and request, so the
            // copy in Args matches what is sent.
            cl_request.Parts.Add(new AttributeComponent<long>(52, 0));
            var request = Parameters.Fixed(Action.ProjectLast, Array.Empty<byte>(), "license", licenseId);
            request.Parts.Add(new AttributeComponent<long>(52, 0));

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("License", licenseId))
                    Log(localContext, logger => logger.Request(WSrv, WCl, request));

            var args = new Args(localContext, cl_request);
            var (info, response) = await ExecuteAsync(request, args).ConfigureAwait(false);
            var list = new List<Prj4_Revision>();

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("ResultCode", info.StatusCode.ToString()))
                    if (response.Available)
                        Log(localContext, logger => logger.Response(WSrv, WCl, response));

            if (info.Success) {
                string errorId;
                if (AtributeWithValue<ResultInfo>(response, 2, out var errorInfo))
                    info = errorInfo;
                else if (response.Attributes.Count == 1) {
                    try {
                        var (i, o) = (1, response.Offset);
                        var atr_count = FixedLengthAttributeList(response, ref i);

                        // When the whole body parses as a JSON date, that reply is a checkpoint
                        // rather than a list, and the method returns at once without reaching the
                        // list parse.
                        var checkpointDate = JsonSerializer.Deserialize<DateTime>(response.Data.AsSpan(o - response.Offset));
                        // The checkpoint-error result carries the date's long date and long time
                        // strings as arguments, formatted with the current culture, and the list
                        // returned with it is empty.
                        var checkpointError = new ResultInfo(Result.AmazonCheckpointError, null, localContext.ErrorId(3396, Result.AmazonCheckpointError.ToString()), checkpointDate.ToLongDateString(), checkpointDate.ToLongTimeString());
                        return (checkpointError, list);

                    } catch (Exception) {
                        try {
                            var (i, o) = (1, response.Offset);
                            var atr_count = FixedLengthAttributeList(response, ref i);
                            // This second attempt repeats the attribute scan from index 1 so the
                            // span offset is computed afresh.
                            var projects = JsonSerializer.Deserialize<List<ProjectRevJson>>(response.Data.AsSpan(o - response.Offset), ListProjectRevJsonContext.Default.ListProjectRevJson);


                            lock(list) {
                                foreach (var prj in projects) {

                                    // Missing or unparsable creation times fall back to
                                    // DateTime.MinValue, as in the other listing requests.
                                    DateTime rev_created = DateTime.MinValue;
                                    if (prj.created != null)
                                        if (DateTime.TryParse(prj.created, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                                            rev_created = dt;

                                  
                                        list.Add(ToRevision(prj, rev_created));
                                }
                            }
                        } catch (Exception e) {
                            // Only a failure of this second parse is reported, as Result.Error
                            // with the partial list; the failure of the date attempt is discarded.
                            return (new ResultInfo(Result.Error, e.Message, e), list);
                        }
                    }
                } else
                    (errorId, info) = (localContext.ErrorId(4, "Save.4. Bad response structure"), new ResultInfo(Result.AmazonBadResponse, null, localContext.ErrorId(5, Result.AmazonBadResponse.ToString())));
            }
            return (info, list);
        }


        /// <summary>
        /// With a null callback nothing is sent and null is returned.
        /// </summary>
        public static Task Request_Project_by_ProjectRevId(int licenseId, int ProjectRevId, Action<ResultInfo, List<Prj4_Revision>> answer) {
            if (answer is object)
                return Request_Project_by_ProjectRevIdAsync(licenseId, ProjectRevId, answer);
            return null;
        }

        private static async Task Request_Project_by_ProjectRevIdAsync(int licenseId, int ProjectRevId, Action<ResultInfo, List<Prj4_Revision>> answer) {
            var (info, options) = await RequestProject_by_ProjectRevIdAsync(ResourceGuard.App.NewContext(), licenseId, ProjectRevId).ConfigureAwait(false);
            if (answer is object) {
                await AsyncUtil.SynchronizationContextUI;
                answer(info, options);
            }
        }

        /// <summary>
        /// Fetches revisions with the Fetch action and a license_id key, plus an extra long
        /// attribute added to both the Args copy and the sent request; the reply is parsed exactly
        /// as in the project list.
        /// </summary>
        private static async Task<(ResultInfo, List<Prj4_Revision>)> RequestProject_by_ProjectRevIdAsync(LocalContext context, int licenseId, int ProjectRevId) {
            var (localContext, cl_request) = (context.NewContext(), Parameters.None(Action.Fetch, "license_id", licenseId));
            cl_request.Parts.Add(new AttributeComponent<long>(52, 170));
            var request = Parameters.Fixed(Action.Fetch, Array.Empty<byte>(), "license_id", licenseId);
            request.Parts.Add(new AttributeComponent<long>(52, 170));

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("License", licenseId))
                    Log(localContext, logger => logger.Request(WSrv, WCl, request));

            var args = new Args(localContext, cl_request);
            var (info, response) = await ExecuteAsync(request, args).ConfigureAwait(false);
            var list = new List<Prj4_Revision>();

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("ResultCode", info.StatusCode.ToString()))
                    if (response.Available)
                        Log(localContext, logger => logger.Response(WSrv, WCl, response));

            if (info.Success) {
                string errorId;
                if (AtributeWithValue<ResultInfo>(response, 2, out var errorInfo))
                    info = errorInfo;
                else if (response.Attributes.Count == 1) {
                    try {
                        var (i, o) = (1, response.Offset);
                        var atr_count = FixedLengthAttributeList(response, ref i);
                        // The JSON body is read as a list, so the result can hold several
                        // revisions.
                        var projects = JsonSerializer.Deserialize<List<ProjectRevJson>>(response.Data.AsSpan(o - response.Offset), ListProjectRevJsonContext.Default.ListProjectRevJson);


                        lock (list) {
                            foreach (var prj in projects) {

                                // Each created time falls back to DateTime.MinValue when missing
                                // or unparsable.
                                DateTime rev_created = DateTime.MinValue;
                                if (prj.created != null)
                                    if (DateTime.TryParse(prj.created, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                                        rev_created = dt;

                             
                                    list.Add(ToRevision(prj, rev_created));
                            }
                        }
                    } catch (Exception e) {
                        // A parse failure returns Result.Error and whatever was converted before
                        // it.
                        return (new ResultInfo(Result.Error, e.Message, e), list);
                    }
                } else
                    (errorId, info) = (localContext.ErrorId(4, "Save.4. Bad response structure"), new ResultInfo(Result.AmazonBadResponse, null, localContext.ErrorId(5, Result.AmazonBadResponse.ToString())));
            }
            return (info, list);
        }

        /// <summary>
        /// Same Fetch action as above but keyed by "license" and without the extra attribute; the
        /// parse and its fallbacks match the other listing requests.
        /// </summary>
        private static async Task<(ResultInfo, List<Prj4_Revision>)> RequestProjectFetchAsync(LocalContext context, int licenseId) {
            var (localContext, cl_request) = (context.NewContext(), Parameters.None(Action.Fetch, "license", licenseId));
            var request = Parameters.Fixed(Action.Fetch, Array.Empty<byte>(), "license", licenseId);

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("License", licenseId))
                    Log(localContext, logger => logger.Request(WSrv, WCl, request));

            var args = new Args(localContext, cl_request);
            var (info, response) = await ExecuteAsync(request, args).ConfigureAwait(false);
            var list = new List<Prj4_Revision>();

            if (localContext.Supervisor) using (localContext.Supervisor.NewDecoration("ResultCode", info.StatusCode.ToString()))
                    if (response.Available)
                        Log(localContext, logger => logger.Response(WSrv, WCl, response));

            if (info.Success) {
                string errorId;
                if (AtributeWithValue<ResultInfo>(response, 2, out var errorInfo))
                    info = errorInfo;
                else if (response.Attributes.Count == 1) {
                    try {
                        var (i, o) = (1, response.Offset);
                        var atr_count = FixedLengthAttributeList(response, ref i);
                        // The offset handling and source-generated list context are the same as in
                        // the other listing parsers.
                        var projects = JsonSerializer.Deserialize<List<ProjectRevJson>>(response.Data.AsSpan(o - response.Offset), ListProjectRevJsonContext.Default.ListProjectRevJson);


                        lock (list) {
                            foreach (var prj in projects) {

                                // A missing or unparsable created value again yields
                                // DateTime.MinValue for that revision.
                                DateTime rev_created = DateTime.MinValue;
                                if (prj.created != null)
                                    if (DateTime.TryParse(prj.created, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                                        rev_created = dt;


                                    list.Add(ToRevision(prj, rev_created));
                            }
                        }
                    } catch (Exception e) {
                        // Returns Result.Error with the exception and the partial list instead of
                        // the bad-response result.
                        return (new ResultInfo(Result.Error, e.Message, e), list);
                    }
                } else
                    (errorId, info) = (localContext.ErrorId(4, "Save.4. Bad response structure"), new ResultInfo(Result.AmazonBadResponse, null, localContext.ErrorId(5, Result.AmazonBadResponse.ToString())));
            }
            return (info, list);
        }
        #endregion

        /// <summary>
        /// With a null callback nothing is sent and null is returned; the callback's response
        /// argument is nullable.
        /// </summary>
        public static Task RequestTrackedProject(int licenseId, int rev_id, Action<ResultInfo, ProjectOperations_Response?> answer) {
            if (answer is object)
                return RequestTrackedProjectAsync(licenseId, rev_id, answer);
            return null;
        }

        private static async Task RequestTrackedProjectAsync(int licenseId, int rev_id, Action<ResultInfo, ProjectOperations_Response?> answer) {
            // trackProjectAsync's result pair is forwarded as is, so any null response reaches the
            // callback unchanged.
            var (info, options) = await trackProjectAsync(ResourceGuard.App.NewContext(), licenseId, rev_id).ConfigureAwait(false);
            if (answer is object) {
                await AsyncUtil.SynchronizationContextUI;
                answer(info, options);
            }
        }

        /// <summary>
        /// Requests data block ids for a license between from and to; with a null callback nothing
        /// is sent and null is returned.
        /// </summary>
        public static Task Request_DataBlockList(int licenseId, ulong from, ulong to, Action<ResultInfo, int[]> answer) {
            if (answer is object)
                return Request_DataBlockListAsync(licenseId, from, to, answer);
            return null;
        }

        private static async Task Request_DataBlockListAsync(int licenseId, ulong from, ulong to, Action<ResultInfo, int[]> answer) {
            // The int array from RequestDataBlockListAsync is handed to the callback on the UI
            // context.
            var (info, options) = await RequestDataBlockListAsync(ResourceGuard.App.NewContext(), licenseId, from, to).ConfigureAwait(false);
            if (answer is object) {
                await AsyncUtil.SynchronizationContextUI;
                answer(info, options);
            }
        }


        /// <summary>
        /// Unlike the other entry points, this always returns a real task and makes no request: it
        /// reads the shared projectsList on a pool thread. The callback runs inside
        /// projectsList_lock and off the UI thread, so it must not block on anything that needs
        /// that lock.
        /// </summary>
        public static Task RequestProjectReferences( int? license_id, Action<ResultInfo, List<ProjectInfo>> answer) {
            return Task.Run(() => {
                try {
                    lock (projectsList_lock) {
                        if (answer != null) {
                            // With a null license_id the callback gets the shared projectsList
                            // instance itself; with an id it gets a new list holding only entries
                            // whose DepoLicenceId matches.
                            var list = projectsList;
                            if (license_id != null)
                                list = list.Where(a => a.DepoLicenceId == license_id).ToList();
                            answer(new ResultInfo(), list);
                        }
                    }
                } catch { }
            });
        }

        #region Remote Sharing - Request


        /// <summary>
        /// The task completes from the worker's OnEnded, and the handler removes itself so it fires
        /// only once. When IsNotWorking is true at subscription, the handler is removed and the
        /// task ends at once with the lookup result.
        /// </summary>
        private static Task<ProjectItem> GetProjectItemBySchemaReferenceAsync(ProjectReferenceSchema schema, string referenceValue) {
            // TrySetResult is used on both paths because a worker ending between the subscription
            // and the IsNotWorking check can make both paths run; the second call is then a no-op.
            TaskCompletionSource<ProjectItem> tcs = new TaskCompletionSource<ProjectItem>();
            void worker_OnEnded(Worker w) {
                tcs.TrySetResult(GetProjectItemBySchemaReference(schema, referenceValue));
                projectsList_worker.OnEnded -= worker_OnEnded;
            };
            // Subscribing before the IsNotWorking check means an OnEnded that fires in between is
            // not missed.
            projectsList_worker.OnEnded += worker_OnEnded;
            if (projectsList_worker.IsNotWorking) {
                projectsList_worker.OnEnded -= worker_OnEnded;
                tcs.TrySetResult(GetProjectItemBySchemaReference(schema, referenceValue));
            }
            return tcs.Task;
        }

        #endregion

        /// <summary>
        /// Initial and maximum count of 1 make this a one-holder lock; releasing it while it is
        /// already free throws SemaphoreFullException.
        /// </summary>
        private sealed class DebugSemaphore : SemaphoreSlim {
            public DebugSemaphore() : base(1, 1) { }
        }

        /// <summary>
        /// Public, mutable shared state; Request_WebReportService reads it on every call to build
        /// the hash it returns.
        /// </summary>
        public static string services_token;




        #region Send request to Web-Report Service

        /// <summary>
        /// Sends a root operation of None with an empty request list and returns, in order, the
        /// license id and shared folder path from that call with HashHelp.ToMd5Hash of
        /// services_token placed between them.
        /// </summary>
        public static async Task<(string, string, string)> Request_WebReportService() {
            try {

                var (license_id, new_ab, shared_folder_path) =
                    await vim.Report.RequestRootOperation(iface.RootOperation.None, new iface.msg.RootReqListForUI {
                        req_list = new List<iface.msg.RootReqDef>()
                    });

                var md5_hash_code = HashHelp.ToMd5Hash(services_token);
                return (license_id, md5_hash_code, shared_folder_path);
            } catch (Exception e) {
                throw e;
            }
        }

        #endregion


        /// <summary>
        /// Both handlers forward to sharing.Stop under their own named context with a fixed reason
        /// text; prj_revId is not passed on.
        /// </summary>
        public static void remote_sharing_SessionStart(string prj_revId) => lib.remote.sharing.Stop(ResourceGuard.App.NewContext("remote_sharing_SessionStart"), "Session Start");
        public static void remote_sharing_SessionEnded(string prj_revId) => lib.remote.sharing.Stop(ResourceGuard.App.NewContext("remote_sharing_SessionEnded"), "Session Ended");



    }
}
