/*
 * Keeps the client's view of the user's external-service connections in step with the server, and
 * turns project external-link JSON into ProjectExternalLinks. User lookup goes through
 * Web.RequestTryAsync; an obsolete callback wrapper runs it on the thread pool and hands the
 * result back on the UI context. Connection state arrives two ways: as a full list from
 * RequestExternalServiceConnections, requested after connecting from a few host apps, and as
 * single push operations through OnExternalService_Operation. Both update procore, box and forge
 * directly and pass any other service name to the matching CDE.CDEBase provider, while logout
 * clears them all.
 */
using LitJson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using vim;
using vim.AppOp;
using vib = ralveto;
using protocol = Notifier.protocol;
using AppOp = vim.AppOp;

namespace amazon.lib {
    /// <summary>
    /// All members are static, so the class holds no state of its own. Connection state lives in
    /// Procore, Box, Forge, the CDE.CDEBase providers and the static CDE.CDEBase.loginToSite flag.
    /// </summary>
    public class AccountManager {
        /// <summary>
        /// Запрос геттером информации о каком-либо пользователе. Поиск выполняется по 3-м полям - login, email, id. Достаточно заполнить любой из них
        /// </summary>
        /// <param name="userId">login или email или числовой id пользователя</param>
        /// <param name="answer">Callback с результатом выполнения запроса should be invoked from UI thread</param>
        [Obsolete("Use RequestGetUserInfoAsync")]
        public static void RequestGetUserInfo(string userId, Action<ResultInfo, UserInfo, bool> answer) {
            // The task is discarded, so the call returns at once and errors thrown inside it are
            // not seen by the caller. The completed-synchronously argument passed to answer is
            // always false.
            _ = Task.Run(async () => {
                // Each call creates its own context named after this method. ConfigureAwait(false)
                // keeps the request continuation off the UI thread until the explicit switch
                // below.
                var (resInfo, userInfo) = await RequestGetUserInfoAsync(AppOp.ResourceGuard.App.NewContext("RequestGetUserInfo"), userId).ConfigureAwait(false);
                if(answer != null) {
                    // Switches to the UI synchronization context before invoking answer, as the
                    // doc comment requires; nothing is posted when answer is null.
                    await AsyncUtil.SynchronizationContextUI;
                    answer(resInfo, userInfo, false);
                }
            });
        }

        /// <summary>
        /// Запрос геттером информации о каком-либо пользователе
        /// </summary>
        /// <param name="userId">login или email или id пользователя</param>
        public async static Task<(ResultInfo, UserInfo)> RequestGetUserInfoAsync(AppOp.Context ctx, string userId) {
            // A null or empty id fails at once with e_BadParam and makes no network call; the
            // returned user is null.
            if(string.IsNullOrEmpty(userId))
                return (new ResultInfo(Result.e_BadParam, null, null), null);

            ResultInfo resInfo;
            Web.ResultJson jsonRes;
            (resInfo, jsonRes) = await Web.RequestTryAsync(ctx, Web.Methods.userGet, "id", userId).ConfigureAwait(false);
            UserInfo user = null;
            try {
                // On OK the response Data is parsed into a UserInfo. On failure, if the server
                // still sent JSON, its Data text replaces resInfo.info so the caller sees the
                // server's detail.
                if(resInfo.res == Result.OK) {
                    user = new UserInfo(jsonRes.Data);
                } else if(jsonRes != null) {
                    resInfo.info = jsonRes.Data.ToString();
                }
            } catch(Exception ex) {
                // If the UserInfo constructor or Data.ToString throws, the result is replaced by
                // the exception info and user stays null.
                resInfo = RevisionControl.ProcessAsyncExceptionInfo(ex);
            }
            // Disposed outside the try, so it is released on success, on a server error and after
            // a caught exception alike.
            jsonRes?.Dispose();

            return (resInfo, user);
        }

        /// <summary>
        /// Fetches the full list of the user's external-service connections and brings every
        /// provider's login state into line with it. Services missing from the list are reset to
        /// logged out.
        /// </summary>
        internal static void RequestExternalServiceConnections(Action<ResultInfo> answer) {
            Web.RequestTry(Web.Methods.externalServiceConnections, (resInfo, data, CompletedSynchronously) => {
                // All handling is queued on MainThreadActions, so provider updates and answer run
                // there rather than inside the web callback.
                MainThreadActions.Add(() => {
                    // Every CDE provider name starts as false and flips to true once the response
                    // carries an entry for it; names still false after the loop have their logins
                    // reset.
                    Dictionary<string, bool> loginFound = vib.Project.CDELink.Providers.ToDictionary(s => s, s => false);
                    bool HasProcoreLogin = false;
                    bool HasBoxLogin = false;
                    bool HasForgeLogin = false;
                    
                    // When the request fails or data is not an array, the loop is skipped
                    // entirely, so every provider falls through to the logged-out and reset
                    // branches below.
                    if(resInfo.IsOk && data.IsArray) {
                        foreach(JsonData serviceJson in data) {
                            // Always matches for a non-null element, so in practice it only skips
                            // null entries.
                            if(serviceJson is JsonData boxData) {
                                // Entries lacking either a string "service" or an integer "status"
                                // are ignored.
                                if(boxData.TryGetValue("service", out string service) && boxData.TryGetValue("status", out int Status)) {
                                    string displayName = null;
                                    string email = null;
                                    string region = null;
                                    if(boxData.TryGetValue("userInfo", out JsonData userInfo)) {
                                        userInfo.TryGetValue("name", out displayName);
                                        userInfo.TryGetValue("login", out email);
                                        userInfo.TryGetValue("region", out region);
                                    }
                                    if(service == "procore") {
                                        // The logged flag is true only when the status equals 3.
                                        // Name and email come from the optional userInfo object
                                        // and stay null without it.
                                        Procore.setLogged(Status == 3, displayName, email);
                                        HasProcoreLogin = true;
                                    } else if (service == "box") {
                                        Box.setLogged(Status == 3, displayName, email);
                                        HasBoxLogin = true;
                                    } else if(service == "forge") {
                                        Forge.setLogged(Status == 3, displayName, email);
                                        HasForgeLogin = true;
                                    } else {
                                        // Any other name is looked up among the CDE providers;
                                        // unknown names are logged and skipped, and they never
                                        // touch loginFound.
                                        CDE.CDEBase provider = CDE.CDEBase.FindByName(service);

                                        if(provider == null)
                                            Log.Write($"unknown provider: '{service}' ignored");
                                        else {
                                            try {
                                                string hostname;
                                                boxData.TryGetValue("hostname", out hostname);
                                                // When there is no hostname, it is built from
                                                // resourceIdentifier. For a URL-style provider, an
                                                // absolute identifier with host H and path
                                                // /sites/team yields "H/sites/team", and one whose
                                                // path is just "/" yields "H".
                                                if(string.IsNullOrEmpty(hostname) && boxData.TryGetValue("resourceIdentifier", out string resourceIdentifier)) {
                                                    if(provider.IsResourceIdentifierUrl && Uri.TryCreate(resourceIdentifier, UriKind.RelativeOrAbsolute, out Uri resourceUri) && resourceUri.IsAbsoluteUri) {
                                                        hostname = resourceUri.Host + (resourceUri.LocalPath == "/" ? "" : resourceUri.LocalPath);
                                                        if(Status != (int)protocol.ExternalServiceOperation.Status.BROKEN) {
                                                            Log.Write($"externalServiceConnections: received resourceIdentifier. hostname='{hostname}'");
                                                            // Sets the shared static loginToSite flag for every
                                                            // status except BROKEN, once a hostname has been
                                                            // taken from a URL identifier.
                                                            CDE.CDEBase.loginToSite = true;
                                                        }
                                                    } else {
                                                        // A relative or unparseable identifier, or any
                                                        // identifier for a provider whose identifiers are
                                                        // not URLs, is used as the hostname verbatim.
                                                        hostname = resourceIdentifier;
                                                    }
                                                }
                                                string projectName;
                                                JsonData resourceInfo;
                                                // The project name comes from resourceInfo.title.
                                                // Without resourceInfo it falls back to the region
                                                // from userInfo, which may be null.
                                                if(boxData.TryGetValue("resourceInfo", out resourceInfo)) {
                                                    resourceInfo.TryGetValue("title", out projectName);
                                                } else {
                                                    projectName = region;
                                                }
                                                if(Status == (int)protocol.ExternalServiceOperation.Status.BROKEN)
                                                    Log.Write($"connection to '{hostname}' is broken");
                                                // Unlike the three fixed services, these providers
                                                // receive the full status value rather than a logged
                                                // flag.
                                                provider.setLogged((protocol.ExternalServiceOperation.Status)Status, displayName, email, hostname, projectName);
                                                // Only names already in the Providers list are
                                                // marked. A service that FindByName resolves but
                                                // that is absent from the list adds no key, so it is
                                                // never reset below.
                                                if(loginFound.TryGetValue(service, out var isFound) && isFound == false)
                                                    loginFound[service] = true;
                                            } catch(Exception ex) {
                                                // A failure on one entry is logged and the loop goes
                                                // on with the next entries.
                                                Log.WriteException(nameof(RequestExternalServiceConnections), ex, null, true);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The fixed services that were not in the response are set to logged out, so a
                    // removed connection does not linger.
                    if(HasProcoreLogin == false)
                        Procore.setLogged(false, null, null);
                    if(HasBoxLogin == false)
                        Box.setLogged(false, null, null);
                    if(HasForgeLogin == false)
                        Forge.setLogged(false, null, null);
                    // Providers with no entry in the response lose all their logins. FindByName
                    // can return null, hence the conditional call.
                    foreach(var key in loginFound) {
                        if(key.Value == false) {
                            CDE.CDEBase provider = CDE.CDEBase.FindByName(key.Key);
                            provider?.ResetAllLogins();
                        }
                    }
                    // answer runs only after every provider has been updated.
                    answer?.Invoke(resInfo);
                });
            });
        }

        /// <summary>
        /// The parameter list starts with Web.PROJECT_ID_TAG and the service name. addRequestParams
        /// may append more entries before the list becomes the argument array.
        /// </summary>
        internal static void RequestExternalServiceConnectionDelete(string service, Action<ResultInfo> answer, Action<List<string>> addRequestParams = null) {
            var reqParams = new List<string>();
            reqParams.Add(Web.PROJECT_ID_TAG); reqParams.Add(service);
            addRequestParams?.Invoke(reqParams);
            Web.RequestTry(Web.Methods.externalServiceConnectionDelete, (ResultInfo resInfo, JsonData response, bool CompletedSynchronously) => {
                if(answer != null) {
                    // The result is posted through MainThreadActions, and nothing is queued when
                    // answer is null.
                    MainThreadActions.Add(() => answer(resInfo));
                }
            }, reqParams.ToArray());
        }

        internal static void OnConnectionEstablished() {
            // Only logged-in users whose state is Confirmed trigger the refresh; otherwise nothing
            // happens.
            if(vim.UserInfo.IsLogin && vim.UserInfo.CurrentUser.State == vim.UserInfo.UserState.Confirmed) {
                // У нас больше разных приложений(Хостов). Разрешено вызывать нотификацию только из определённых хостов, иначе игнорим.
                if(vim.HostApp.id != vim.HostApp.Id.AutodeskNavisworks && vim.HostApp.id != vim.HostApp.Id.Revizor && vim.HostApp.id != vim.HostApp.Id.Blogger) {
                    Log.Write($"skipped RequestExternalServiceConnections for HostApp.id: '{vim.HostApp.id}'");
                    return;
                }
                // Passes a null answer, so only the provider state is refreshed.
                RequestExternalServiceConnections(null);
            }
        }

        /// <summary>
        /// Clears the three fixed services, then every provider in the Providers list rather than
        /// only those linked to the current project.
        /// </summary>
        internal static void OnCurrentUserLogout(bool doesErrorHappen) {
            Procore.setLogged(false, null, null);
            Box.setLogged(false, null, null);
            Forge.setLogged(false, null, null);
            // т.к. не только для текущего проекта, то для всех провайдеров, в этих проектах сбросим нотификацию о логине
            foreach(var service in vib.Project.CDELink.Providers) {
                CDE.CDEBase provider = CDE.CDEBase.FindByName(service);
                provider?.ResetAllLogins();
            }
        }

        /// <summary>
        /// Applies one pushed connection change. Codes other than AUTH, LOGOUT and CONNECTION_STATE
        /// are ignored.
        /// </summary>
        internal static void OnExternalService_Operation(protocol.ExternalServiceOperation op) {
            switch(op.code) {
                case (int)protocol.ExternalServiceOperation.Code.AUTH:
                case (int)protocol.ExternalServiceOperation.Code.LOGOUT:
                case (int)protocol.ExternalServiceOperation.Code.CONNECTION_STATE:
                    if(op.service == "procore") {
                        // For the three fixed services, only a SUCCESS status counts as logged in,
                        // whatever the code.
                        Procore.setLogged((op.status == (int)protocol.ExternalServiceOperation.Status.SUCCESS), op.name, op.login);
                    } else if(op.service == "box") {
                        Box.setLogged((op.status == (int)protocol.ExternalServiceOperation.Status.SUCCESS), op.name, op.login);
                    } else if(op.service == "forge") {
                        Forge.setLogged((op.status == (int)protocol.ExternalServiceOperation.Status.SUCCESS), op.name, op.login);
                    } else {
                        CDE.CDEBase provider = CDE.CDEBase.FindByName(op.service);
                        if(provider != null) {
                            // For providers that need a hostname, a successful AUTH triggers a
                            // full list refresh instead of applying this notification. The
                            // hostname and status then come from the server list.
                            if(provider.IsHostNameRequired && op.code == (int)protocol.ExternalServiceOperation.Code.AUTH && op.status == (int)protocol.ExternalServiceOperation.Status.SUCCESS) {
                                RequestExternalServiceConnections(null);
                                break; // Иначе, если логинится только что выбранный из CheckBox провайдер, то от notification приходит: connected==false.
                            }
                            // The hostname is derived from the notification's resourceIdentifier,
                            // and the project name is passed as null.
                            var hostname = CDE.CDEBase.HostNameFromResourceIdentifier(op.resourceIdentifier);
                            Log.Write($"OnExternalService_Operation: received {(protocol.ExternalServiceOperation.Code)op.code}.{(protocol.ExternalServiceOperation.Status)op.status}");
                            provider.setLogged((protocol.ExternalServiceOperation.Status)op.status, op.name, op.login, hostname, null);
                        } else
                            Log.Write($"OnExternalService_Operation: unknown provider {op.service}");
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads the LitJson form field by field for procore, box, forge and sharepoint, so missing
        /// or mistyped fields keep their defaults. Returns null for null or non-object input.
        /// </summary>
        internal static ProjectExternalLinks ProjectExternalLinksFromJson(LitJson.JsonData json) {
            if(json?.IsObject != true)
                return null;
            ProjectExternalLinks externalLinks = new ProjectExternalLinks();

            JsonData subJson;
            /*
            JSON Schema заточен под поля, используемые в анкете, поэтому редкие поля прокомментированы
             "procore": {
            "relatedId": null,
            "externalCompanyName": null,
            "externalProjectName": null,
            "externalCompanyId": null,
            "externalConnectionSettings": {                                             // available if not null
                "relatedId": null,
                "connectionState": null,

                "directory": {                                                          // available if not null
                    "id": null,                                                         // у box числовой null, а так строка guid, тут ограничка LitJson парсера, автоматом не смог сделать
                    "rootType": null,                                                   // "BOX_PROCORE_FOLDER_UNKNOWN", "BOX_PROCORE_FOLDER_UNKNOWN", "BOX_PROCORE_FOLDER_FILES", "BOX_PROCORE_FOLDER_DRAWINGS"
                    "displayName": null
                },

                "externalProjectIntegration": {                                                 // available if not null
                    "projectActiveMembersCount": 0,
                    "importProjectUserSuccessCount": 0,
                    "importProjectUserFailureCount": 0,
                    "hasErrors": null,
                    "projectStructureSyncInProgress": null,
                    "projectStructureSyncSuccess": null,
                    "shortcutScaningInProgress": null,
                    "shortcutScaningSuccess": null
                }
            }
          },
            */
            if(json.TryGetValue("procore", out subJson)) {
                externalLinks.procore = new ProjectExternalLinks.Procore();
                if(subJson.TryGetValue("relatedId", out long relatedId))
                    externalLinks.procore.relatedId = relatedId;
                if(subJson.TryGetValue("externalCompanyName", out string procoreCompanyName))
                    externalLinks.procore.externalCompanyName = procoreCompanyName;
                if(subJson.TryGetValue("externalProjectName", out string procoreProjectName))
                    externalLinks.procore.externalProjectName = procoreProjectName;
                if(subJson.TryGetValue("externalCompanyId", out long procoreCompanyId))
                    externalLinks.procore.externalCompanyId = procoreCompanyId;
                // The settings are mapped only when present and not an array, by serializing the
                // node back to text for JsonMapper.
                if(subJson.TryGetValue("externalConnectionSettings", out JsonData procoreCS) && procoreCS?.IsArray == false) {
                    externalLinks.procore.externalConnectionSettings = JsonMapper.ToObject<ProjectExternalLinks.Procore.ConnectionSettings>(procoreCS.ToJson());
                }
            }
            /*
            "box": {
                 "shortcuts": [{ "fileName": "Revit_0_0" },{"fileName": "Navisworks_0_2_1" }]
            },
            */
            if(json.TryGetValue("box", out subJson) && subJson.TryGetValue("shortcuts", out subJson) && subJson?.IsArray == true && subJson.Count > 0) {
                externalLinks.box = new ProjectExternalLinks.Box();
                externalLinks.box.shortcuts = JsonMapper.ToObject<List<ProjectExternalLinks.Shortcut>>(subJson.ToJson());
            }
            /*
             "forge": {
                "relatedIdString": null,
                "externalCompanyName": null,
                "externalProjectName": null,
                "externalCompanyIdString": null,
            },
            */
            if(json.TryGetValue("forge", out subJson)) {
                // Forge ids are kept as strings, unlike the numeric procore ids.
                externalLinks.forge = new ProjectExternalLinks.Forge();
                if(subJson.TryGetValue("relatedIdString", out string forgeRelatedId))
                    externalLinks.forge.relatedIdString = forgeRelatedId;
                if(subJson.TryGetValue("externalCompanyName", out string forgeCompanyName))
                    externalLinks.forge.externalCompanyName = forgeCompanyName;
                if(subJson.TryGetValue("externalProjectName", out string forgeProjectName))
                    externalLinks.forge.externalProjectName = forgeProjectName;
                if(subJson.TryGetValue("externalCompanyIdString", out string forgeCompanyId))
                    externalLinks.forge.externalCompanyIdString = forgeCompanyId;
            }
            /*
            "sharepoint": {
                "relatedIdString": null,
                "externalProjectName": null,
                "externalCompanyName": null,
                "externalCompanyIdString": null,
                "shortcuts": [{ "fileName": "Revit_0_0" },{"fileName": "Navisworks_0_2_1" }]
            },
            */
            if(json.TryGetValue("sharepoint", out subJson)) {
                // The SharePoint link is created whenever the key exists, even with no shortcuts
                // or fields.
                externalLinks.sharepoint = new ProjectExternalLinks.SharePoint();
                JsonData spShortcuts;
                if(subJson.TryGetValue("shortcuts", out spShortcuts) && spShortcuts?.IsArray == true && spShortcuts.Count > 0) {
                    externalLinks.sharepoint.shortcuts = JsonMapper.ToObject<List<ProjectExternalLinks.Shortcut>>(spShortcuts.ToJson());
                }
                if(subJson.TryGetValue("relatedIdString", out string spRelatedId))
                    externalLinks.sharepoint.relatedIdString = spRelatedId;
                // The JSON externalProjectName is stored as externalSiteName.
                if(subJson.TryGetValue("externalProjectName", out string spSiteName))
                    externalLinks.sharepoint.externalSiteName = spSiteName;
                if(subJson.TryGetValue("externalCompanyName", out string spCompanyName))
                    externalLinks.sharepoint.externalCompanyName = spCompanyName;
                if(subJson.TryGetValue("externalCompanyIdString", out string spCompanyId))
                    externalLinks.sharepoint.externalCompanyIdString = spCompanyId;
                if(subJson.TryGetValue("shortcuts", out spShortcuts) && spShortcuts?.IsArray == true && spShortcuts.Count > 0) {
                    externalLinks.sharepoint.shortcuts = JsonMapper.ToObject<List<ProjectExternalLinks.Shortcut>>(spShortcuts.ToJson());
                }

            }

            // The whole object is serialized back to text and reparsed, so asite can be read
            // through the System.Text.Json context JProjectExternalLinks.
            var jsonDoc = JsonDocument.Parse(json.ToJson());
            if(jsonDoc.RootElement.TryGetProperty("asite", out var asiteJson)) {
                externalLinks.asite = JsonSerializer.Deserialize<ProjectExternalLinks.Asite>(asiteJson, JProjectExternalLinks.Default.Asite);
            }

            return externalLinks;
        }

        /// <summary>
        /// Deserializes the whole object in one step with the generated JProjectExternalLinks
        /// metadata, with no per-field handling. A JSON null comes back as null.
        /// </summary>
        internal static ProjectExternalLinks ProjectExternalLinksFromJson(JsonElement json) {
            var stjson = JsonSerializer.Deserialize<ProjectExternalLinks>(json, JProjectExternalLinks.Default.ProjectExternalLinks);
            return stjson;
        }
    }
}
