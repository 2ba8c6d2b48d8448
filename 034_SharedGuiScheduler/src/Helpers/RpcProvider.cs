/*
 * Carries the RPC traffic with the CAD application for one Model. The AppCad client comes from
 * CheckAppCadIsLoaded, which searches running apps for one whose active document and model name
 * match the model, or from LaunchCad, which starts the CAD through ExportTask. Until one of them
 * sets the client, data requests return null, or for sheets return the input parameters unchanged.
 * Each request sends a named RPC, checks the reply's status and data, and deserializes it, logging
 * and returning null when parsing throws. The sheets request also requires a signed-in user and
 * parses its reply on the main thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using DorviLin;
using static DorviLin.RPC;
using Scheduler.Library.Tasks.Export;
using SharedGui.Helpers;
using vim;
using ralveto.DataModels;
using PellaTia;
using Result = DorviLin.RPC.Result;

namespace SharedGui.Scheduler.Helpers
{
    /// <summary>
    /// Provides APIs for communicating with the CAD add-in.
    /// </summary>
    public class RpcProvider : IRpcProvider
    {
        /// <summary>
        /// The model supplies the file path and model name used for matching, and the CAD
        /// identifiers used for naming.
        /// </summary>
        public RpcProvider(Model model)
        {
            Model = model;
        }

        #region Connection
        public event EventHandler<bool> ConnectionChanged;
        #endregion
        
        #region CAD Properties
        public AppCadMirrorClient AppCad { get; private set; }

        private Model Model { get; }

        public string GetModelName()
        {
            return Model.ModelName;
        }

        /// <summary>
        /// Prefers the model's own CadFamily text and falls back to the official name derived from
        /// CadId when that text is null or empty.
        /// </summary>
        public string GetCadFamilyName()
        {
            if (!string.IsNullOrEmpty(Model.CadFamily))
            {
                return Model.CadFamily;
            }
            
            return HostApp.IdToCadOfficialName(Model.CadId);
        }

        /// <summary>
        /// Only a null CadPublicId falls back to the official name; an empty string is returned as
        /// it is.
        /// </summary>
        public string GetCadPublicId()
        {
            return Model.CadPublicId ?? HostApp.IdToCadOfficialName(Model.CadId);
        }
        #endregion
        
        #region Model Data functions
        /// <summary>
        /// Returns null without a client, as GetAdditionalDescAsync does.
        /// </summary>
        public async Task<ExportNightViewsAndWorksets> GetViewsAndWorksetsAsync()
        {
            if (AppCad == null)
            {
                return null;
            }

            return await GetViewsAndWorksets(AppCad);
        }
        
        /// <summary>
        /// Without a client the caller's parameters come back unchanged rather than null, so
        /// callers keep their current settings.
        /// </summary>
        public async Task<ExportParams> GetSheetsUpdateAsync(ExportParams exportParams)
        {
            if (AppCad == null)
            {
                return exportParams;
            }

            return await RequestSheetsUpdateAsync(AppCad, exportParams);
        }

        public async Task<ObjectDescripData> GetAdditionalDescAsync()
        {
            if (AppCad == null)
            {
                return null;
            }

            return await GetAdditionalDescAsync(AppCad);
        }
        #endregion

        #region CAD functions
        /// <summary>
        /// With no client yet, it searches the service's running apps for a case-insensitive match
        /// on active document and model name and keeps what is found. With a client already held,
        /// it only rechecks that same match and does not search again when the check fails.
        /// </summary>
        public bool CheckAppCadIsLoaded()
        {
            if (AppCad == null)
            {
                AppCad = ServiceClient.Singleton.FindApp<AppCadMirrorClient>(app =>
                    string.Equals(app.documentActive, Model.FilePath, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(app.ModelName, Model.ModelName, StringComparison.InvariantCultureIgnoreCase));

                return AppCad != null;
            }

            return string.Equals(AppCad.documentActive, Model.FilePath, StringComparison.InvariantCultureIgnoreCase) &&
                   string.Equals(AppCad.ModelName, Model.ModelName, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// False when no client is held.
        /// </summary>
        public bool CadIsConnected()
        {
            return AppCad?.IsConnected ?? false;
        }

        /// <summary>
        /// Replaces any held client with the launched one; a null launch result clears AppCad and
        /// returns false.
        /// </summary>
        public async Task<bool> LaunchCad(CancellationToken cancellationToken, ExportParams exportParams, bool forceGuiForSettings)
        {
            AppCad = await LaunchCadImplementation(cancellationToken, exportParams, forceGuiForSettings);
            return AppCad != null;
        }
        #endregion

        #region Positioning functions

        public async Task<CadMergeData> GetMergeDataAsync()
        {
            if (AppCad == null)
            {
                return null;
            }
            
            // The reply data goes to the deserializer without a status check, and a
            // deserialization exception is logged and gives null.
            var rpcResponse = await AppCad.rpc.requestAsync("rpcRequestGetMergeData", null);
					
            byte[] data = rpcResponse.data;
            
            CadMergeData mergeData = null;
            try
            {
                mergeData = CadMergeData.Deserialize(data);
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
            
            return mergeData;
        }
        
        /// <summary>
        /// Null without a client, on a non-success status, on missing data, or on data that fails
        /// to deserialize.
        /// </summary>
        public async Task<Positionings> GetCustomPositioningsAsync()
        {
            if (AppCad == null)
            {
                return null;
            }

            RpcResponse response = await AppCad.rpc.requestAsync("RpcRequest_Positionings_RpcGetCustomPositionings", null);
            if (response.status != Result.Success || response.data == null)
            {
                return null;
            }

            Positionings positionings = null;
            try
            {
                positionings = Positionings.Deserialize(response.data);
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
            
            return positionings;
        }
        #endregion
        
        private Task<AppCadMirrorClient> LaunchCadImplementation(CancellationToken cancellationToken, ExportParams exportParams, bool forceGuiForSettings)
        {
            return ExportTask.LaunchCad(Model, exportParams, forceGuiForSettings, cancellationToken);
        }
        
        /// <summary>
        /// Exceptions from deserializing are logged with the request name and turned into null.
        /// </summary>
        private static async Task<ExportNightViewsAndWorksets> GetViewsAndWorksets(DorviLin.AppCadMirrorClient appCad)
        {
            const string rpcRequestGetViews = "rpcRequestGetViews";

            var response = await appCad.rpc.requestAsync(rpcRequestGetViews, null);
            if (response.status != Result.Success || response.data == null)
            {
                return null;
            }

            try
            {
                return ExportNightViewsAndWorksets.Deserialize(response.data);
            }
            catch (Exception e)
            {
                Log.WriteException(rpcRequestGetViews + " callback", e);
            }

            return null;
        }

        private static async Task<ObjectDescripData> GetAdditionalDescAsync(DorviLin.AppCadMirrorClient appCad)
        {
            const string rpcRequestGetFileDesc = "rpcRequestGetFileDesc";

            var response = await appCad.rpc.requestAsync(rpcRequestGetFileDesc, null);
            if (response.status != Result.Success || response.data == null)
            {
                return null;
            }

            try
            {
                return ObjectDescripData.Deserialize(response.data);
            }
            catch (Exception e)
            {
                Log.WriteException(rpcRequestGetFileDesc + " callback", e);
            }

            return null;
        }

        /// <summary>
        /// Throws UserEMailEmptyException before any RPC is sent when no user e-mail is known, so
        /// callers have to handle the signed-out case.
        /// </summary>
        private static async Task<ExportParams> RequestSheetsUpdateAsync(AppCadMirrorClient appCad, ExportParams exportParams)
        {
            if (string.IsNullOrEmpty(UserInfo.CurrentUserEMail))
            {
                throw new UserEMailEmptyException(Resources.Error_NotSignedEvvirel);
            }
            const string rpcRequestSheets = "rpcRequestSheets";
            
            // The request carries the current parameters together with the cached path of the
            // user's avatar and the last known connection state.
            var exportSheetDialogDesc = new ExportSheetsDialog()
            {
                export_params = exportParams,
                avatarUrl = Web.CacheDowloadedUrl(UserInfo.CurrentUser.AvatarUrl),
                is_online = Web.LastConnected,
            };
            
            SLog.Write($"RequestExport.Stage: requestExportSheetOptions");
            var response = await appCad.rpc.requestAsync(rpcRequestSheets, ExportSheetsDialog.SerializeToBytes(exportSheetDialogDesc));
            
            // A raw status of -1 returns the passed parameters without reading the reply.
            if ((int)response.status == -1)
            {
                return exportParams;
            }
            
            // A null from the reply handling, which covers cancel, going back, and parse errors,
            // falls back to the original parameters.
            return await GetSheetsFromDialogResponse(appCad, response) ?? exportParams;
        }
        
        /// <summary>
        /// Parses the reply inside an action queued on MainThreadActions and hands the result back
        /// through a TaskCompletionSource, so the awaiting caller resumes only after that action
        /// has run.
        /// </summary>
        private static Task<ExportParams> GetSheetsFromDialogResponse(AppCadMirrorClient appCad, RpcResponse response)
        {
            var tcs = new TaskCompletionSource<ExportParams>();

            MainThreadActions.Add(() =>
            {
                // A non-success status is only logged here; parsing still goes ahead when data is
                // present.
                if (response.status != Result.Success)
                {
                    Log.Write($"RequestExport.Stage: requestExportSheetOptions rpc error cancel");
                }

                if (response.data == null)
                {
                    Log.Write($"RequestExport.Stage: requestExportSheetOptions data == null cancel");
                    tcs.TrySetResult(null);
                    return;
                }

                ExportSheetsDialog answerResult;
                try
                {
                    answerResult = ExportSheetsDialog.Deserialize(response.data);
                }
                catch (Exception e)
                {
                    Log.WriteException("rpcRequestSheets callback", e);
                    tcs.TrySetResult(null);
                    return;
                }
                var export_params = answerResult?.export_params;
                // Cancel, going back (is_prev), or missing parameters all resolve to null, which
                // the caller replaces with the original parameters.
                if (export_params == null || answerResult.is_cancel || answerResult.is_prev)
                {
                    tcs.TrySetResult(null);
                    return;
                }

                var hostAppId = DorviLin.Converters.HostAppId(appCad.config.type);
                // Sets sheets to true only when the host app, identified from the client's config
                // type, reports a non-empty sheet array for these parameters.
                export_params.sheets = !HostApp.IsNullOrEmptySheetArray(hostAppId, export_params);
                tcs.TrySetResult(export_params);
            });

            return tcs.Task;
        }
    }
}
