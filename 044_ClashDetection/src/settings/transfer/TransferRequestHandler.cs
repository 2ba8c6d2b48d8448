/*
 * Runs one settings transfer from a source project to a set of target projects, and drives a
 * LoaderView through loading, success and error. RequestTransfer resets any earlier attempt and
 * stores the options. It builds one request per target from the options and each target's rights,
 * and sends them through TransferSettings.RequestRequest. HandleTransferRequestDone stores the
 * returned responses, sets IsSuccess and picks an error message by result code. Button handlers
 * bound in Start allow a retry with the stored options, raise OnSuccessConfirmed, or cancel. A
 * cancel after a failure that returned responses raises OnRightsChangedDuringOperation. The shared
 * context's transfer-load flag is kept true only while the loader is showing.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using input2;
using UnityEngine;

namespace settings.transfer
{
    public class TransferRequestHandler : MonoBehaviour, IToggleConsumer
    {
        [SerializeField]
        private LoaderView loaderView;

        public event Action OnRightsChangedDuringOperation;
        public event Action OnSuccessConfirmed;
        
        public bool IsSuccess { get; private set; }
        
        /// <summary>
        /// Responses stay null until a request completes, and are stored on both success and
        /// failure.
        /// </summary>
        public List<TransferSettings.Responce> Responces { get; private set; }
        
        private TransferSettingsScreenContext context;
        /// <summary>
        /// These options are kept so the retry button can resend the same request.
        /// </summary>
        private Options currentOptions = null;
        
        
        private void Start()
        {
            // The handlers are bound once, and the retry lambda reads currentOptions when the
            // button is clicked, not when it is bound.
            loaderView.SetHandlers(
                retryHandler: () => RequestTransfer(currentOptions),
                cancelHandler: OnLoadCanceled,
                successHandler: () =>
                {
                    OnSuccessConfirmed?.Invoke();
                });
        }


        /// <summary>
        /// RequestTransfer and OnLoadCanceled use context without a null check, so SetContext must
        /// be called before either can run.
        /// </summary>
        public void SetContext(TransferSettingsScreenContext context)
        {
            this.context = context;
            loaderView.Hide();
            context.IN.isTransferLoadMessageVisible.Value = false;
        }
        
        
        public void RequestTransfer(Options options)
        {
            // Any earlier attempt's results, success flag and options are cleared before the new
            // request starts.
            if (Responces != null || IsSuccess || currentOptions != null)
            {
                Clear();
            }
            
            currentOptions = options;
            
            loaderView.ShowLoading();
            context.IN.isTransferLoadMessageVisible.Value = true;

            var requests = GetRequestsForTargets(options);
            
            // All target requests go in one call against the source project's reference, and the
            // completion comes back through HandleTransferRequestDone.
            TransferSettings.RequestRequest(options.sourceProject.Reference, requests, HandleTransferRequestDone);
        }

        public void Clear()
        {
            loaderView.Hide();
            if (context != null)
            {
                context.IN.isTransferLoadMessageVisible.Value = false;
            }
            currentOptions = null;
            Responces = null;
            IsSuccess = false;
        }
        
        /// <summary>
        /// The handler counts as active while the loader view is shown, or always if the view has
        /// no main container.
        /// </summary>
        bool IToggleConsumer.IsActive => loaderView.IsActive;

        /// <summary>
        /// One request is built per target project, in target order. An empty target list yields an
        /// empty list.
        /// </summary>
        public static List<TransferSettings.Request> GetRequestsForTargets(Options options)
        {
            var requests = new List<TransferSettings.Request>();
            
            foreach (var targetProject in options.targetProjects)
            {
                var target = targetProject.Uuid;
                
                // When replaceExistingValuesInGeneralConflicts is true, the general conflict
                // fields get REPLACE; otherwise they get KEEP_BOTH. CustomPropertySet always keeps
                // both. ClashSync, Tags, Members and IssueWorkflows set no ConflictEnum field
                // here. For example, if general replace is false, setNewUserRoleOnConflict is true
                // and removeNonExistingUser is false, the result is KEEP_BOTH, DONOR_ROLES and
                // KEEP.
                var req = new TransferSettings.Request
                {
                    UUID = target,
                    DashboardsConflict = options.replaceExistingValuesInGeneralConflicts
                        ? TransferSettings.Request.ConflictEnum.REPLACE
                        : TransferSettings.Request.ConflictEnum.KEEP_BOTH,
                    FilterPresetsConflict = options.replaceExistingValuesInGeneralConflicts
                        ? TransferSettings.Request.ConflictEnum.REPLACE
                        : TransferSettings.Request.ConflictEnum.KEEP_BOTH,
                    ReportsConflict = options.replaceExistingValuesInGeneralConflicts
                        ? TransferSettings.Request.ConflictEnum.REPLACE
                        : TransferSettings.Request.ConflictEnum.KEEP_BOTH,
                    StampsTemplatesConflict = options.replaceExistingValuesInGeneralConflicts
                        ? TransferSettings.Request.ConflictEnum.REPLACE
                        : TransferSettings.Request.ConflictEnum.KEEP_BOTH,
                    MembersConflict = options.setNewUserRoleOnConflict
                        ? TransferSettings.Request.MembersConflictEnum.DONOR_ROLES
                        : TransferSettings.Request.MembersConflictEnum.RECEIVER_ROLES,
                    MembersExist = options.removeNonExistingUser
                        ? TransferSettings.Request.MembersExistEnum.REMOVE
                        : TransferSettings.Request.MembersExistEnum.KEEP,
                    ClashSync = GetTransferAct(options, targetProject, OptionType.ClashSyncSettings),
                    Dashboards = GetTransferAct(options, targetProject, OptionType.Dashboards),
                    FilterPresets = GetTransferAct(options, targetProject, OptionType.SharedIssueFilters),
                    Members = GetTransferAct(options, targetProject, OptionType.UsersAndPermissions),
                    Reports = GetTransferAct(options, targetProject, OptionType.Reports),
                    StampsTemplates = GetTransferAct(options, targetProject, OptionType.StampTemplates),
                    Tags = GetTransferAct(options, targetProject, OptionType.Tags),
                    Viewpoints = GetTransferAct(options, targetProject, OptionType.Viewpoints),
                    ViewpointsConflict = options.replaceExistingValuesInGeneralConflicts
                        ? TransferSettings.Request.ConflictEnum.REPLACE
                        : TransferSettings.Request.ConflictEnum.KEEP_BOTH,
                    SearchSets = GetTransferAct(options, targetProject, OptionType.SharedSearchSets),
                    SearchSetsConflict = options.replaceExistingValuesInGeneralConflicts
                        ? TransferSettings.Request.ConflictEnum.REPLACE
                        : TransferSettings.Request.ConflictEnum.KEEP_BOTH,
                    AppearSets = GetTransferAct(options, targetProject, OptionType.SharedAppearanceTemplates),
                    AppearSetsConflict = options.replaceExistingValuesInGeneralConflicts
                        ? TransferSettings.Request.ConflictEnum.REPLACE
                        : TransferSettings.Request.ConflictEnum.KEEP_BOTH,
                    CustomPropertySet = GetTransferAct(options, targetProject, OptionType.CustomObjectProperties),
                    CustomPropertySetConflict = TransferSettings.Request.ConflictEnum.KEEP_BOTH,
                    FavoritePropertySet = GetTransferAct(options, targetProject, OptionType.SharedFavoriteProperties),
                    FavoritePropertySetConflict = options.replaceExistingValuesInGeneralConflicts
                        ? TransferSettings.Request.ConflictEnum.REPLACE
                        : TransferSettings.Request.ConflictEnum.KEEP_BOTH,
                    IssueWorkflows = GetTransferAct(options, targetProject, OptionType.IssueWorkflows),
                };
                requests.Add(req);
            }
            
            return requests;
        }
        
        /// <summary>
        /// NONE is returned when the option is unchecked, when the target has no rights, or when
        /// the type has no accessor. Otherwise the target's right for that type is converted to the
        /// Act with the same numeric value.
        /// </summary>
        private static TransferSettings.Request.Act GetTransferAct(
            Options options,
            ProjectWrapper proj,
            OptionType type)
        {
            if (!options.IsChecked(type) || proj.Rights == null)
            {
                return TransferSettings.Request.Act.NONE;
            }
            var accessor = type.GetRightAccessor();
            if (accessor == null)
            {
                return TransferSettings.Request.Act.NONE;
            }
            return accessor(proj.Rights).GetCorrespondingAct();
        }
        
        /// <summary>
        /// Rights-changed listeners are notified only after a failed attempt that still returned at
        /// least one response. This pairs with the error state whose cancel button is captioned for
        /// reviewing updated options.
        /// </summary>
        private void OnLoadCanceled()
        {
            loaderView.Hide();
            context.IN.isTransferLoadMessageVisible.Value = false;
            
            if (!IsSuccess && Responces != null && Responces.Count > 0)
            {
                OnRightsChangedDuringOperation?.Invoke();
            }
        }
        
        private void HandleTransferRequestDone(ResultInfo result, List<TransferSettings.Responce> responces)
        {
            // The responses are stored before branching, so OnLoadCanceled can inspect them
            // whatever the outcome.
            Responces = responces;

            if (result.IsOk)
            {
                IsSuccess = true;
                loaderView.ShowSuccess();
            }
            else
            {
                IsSuccess = false;
                // AccessDenied and NoInternetConnection show the network-error text, and
                // NotLoggedIn and WrongPassword show the server-error text; both allow a retry.
                // PROJECT_ACCESS_WAS_UPDATED offers no retry only when responses came back.
                // Without responses it falls through to the unknown-error branch.
                if (result.res == Result.AccessDenied
                    || result.res == Result.NoInternetConnection)
                {
                    loaderView.ShowError(
                        errorCaption: UserText.SettingsTransferFailedNetworkError,
                        showRetryBtn: true,
                        cancelBtnCaption: null);
                }
                else if (result.res == Result.NotLoggedIn 
                         || result.res == Result.WrongPassword)
                {
                    loaderView.ShowError(
                        errorCaption: UserText.SettingsTransferFailedServerError,
                        showRetryBtn: true,
                        cancelBtnCaption: null);
                }
                else if (result.res == Result.PROJECT_ACCESS_WAS_UPDATED
                         && responces != null && responces.Count > 0)
                {
                    loaderView.ShowError(
                        errorCaption: UserText.SettingsTransferFailedRightsChangedDuringOP,
                        showRetryBtn: false,
                        cancelBtnCaption: UserText.SettingsTransferReviewUpdatedOptions);
                }
                else
                {
                    loaderView.ShowError(
                        errorCaption: UserText.UnknownError + ": " + result.info,
                        showRetryBtn: true,
                        cancelBtnCaption: null);
                    // Only the unknown-error branch is also logged as an error.
                    Debug.LogError($"Settings transfer - unknown error: {result.res.ToString()} - {result.info}");
                }
            }
        }

        /// <summary>
        /// Input handling and logging are passed straight to the loader view, whose hotkey triggers
        /// belong to its buttons.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            loaderView.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            loaderView.Fill(log);
        }
        
        
    }
}
