namespace amazon.lib
{
	/// <summary>
	/// Negative values are errors, zero is success, and positive values are non-error outcomes.
	/// </summary>
	public enum Result
	{
		RevisionIsAlreadyCommited = -56,
		AuthenticationBanned = -55,
		ApplicationDisconected = -54,
		DiskFull = -53,
		TimeOut = -52,
		LoginTemporaryByLimit = -51,
		AccessDeniedByAuth = -50,
		ExternalConnectionsNotEnoughtRights = -49,
		ProcoreAttachToClosedIssueException = -48,
		LoggedOutCDE = -47,
		RequiredResponse2FA = -46,
		DiffCommentIsEmpty = -45, // "Diffusion comment is empty"
		ModificationExpired = -44, // "Modification expired"
		ProcoreCreationIssueException = -43, // "Failed to create procore issue."
		ProcoreException = -42,
		ExternalConnectionBadStatusException = -41,
		ExternalConnectionException = -40,

		IssueStampABBRUniqueViolation= -39,
		
		/// <summary>
		/// A frozen license cannot be removed or deleted.
		/// </summary>
		LicenseFrozen = -38, // Being "frozen" means that it can't be removed or deleted, cause it belongs to interrupted "export to zero project" module

		LicenseOverflowByProject = -37,
		LicenseOverflowByUser    = -36,
		LicenseNotAvailable      = -35,

		LicenseAccessRoleCommonError   = -34,
		LicenseAccessRoleSameNameExist = -33,

		UserPending = -32,

		ProjectArchived = -31,

		UnknowProjectVersion = -30,
		SQLError = -29,

		LicenseExpired = -28,
		LicenseOverflow = -27,
		/// <summary>
		/// Another client has not yet finished the previous upload or download, so the operation
		/// cannot start now.
		/// </summary>
		RoomNotReady = -26,  // не можем начать выгрузку/загрузку потому что некоторые клиенты ещё не закончили с предыдущей 
		
		WrongLocalStoragePath = -25,
		StorageMismatch = -24,		// не совпадает тип залитого контента с файлами
		RequestEntityTooLarge = -23,// CDN сообщает, что файл слишком большой - специальный код для аргумента
		
		NoVimedScene = -22,
		Offline = -21,
		Forbidden = -20, 
		OutOfMemory = -19,

		NoSuchMarker = -17,
		MissingObject = -16, // нет такого объекта
		/// <summary>
		/// The project count limit has been exceeded.
		/// </summary>
		ProjectLimitExceeded = -15,   // превышено количество допустимых проектов (16)
		ServerDown = -14,
		WrongVersion = -13,   //несовместимые с сервером версии
		DBError = -12,
		WrongParameters = -11,
		ProjectLocked = -10,  // проект занят (WEB)
		IdentificationFailed = -9,
		AuthenticationFailed = -8,
		NoConnections = -7,
		AccessDenied = -6,
		AmazonError = -5,
		IOError = -4, // ошибки дискового ввода-вывода
		UnexpectedError = -3,

		NoRemoteProject = -2,//«User registered and authenticated but project does not exists» (аналог 404)
		NeedsUpdate = -1,
		Ok = 0,
		/// <summary>
		/// The value 1 is unused; this member and the ones after it count up from 2, so Conflict is
		/// 3, UserCancel 4, NoScenes 5 and ModificationIgnored 6.
		/// </summary>
		NoChanges = 2, // ничего не загружено, потому что нет изменений
		Conflict, // revision was changed on the server 
		UserCancel,
		NoScenes, // scene not exists
		
		/// <summary>
		/// Returned when an update is uploaded to the server.
		/// </summary>
		ModificationIgnored, // Ответ при попытке загрузки обновления на сервер.
			// Members added for the callers in 015/039 (amazon.lib); same-meaning names share a value.
		OK = Ok,
		Canceled = UserCancel,
		Cancelled = 19, // own value: TryPostReport (RevisionControl.cs) lists it beside UserCancel; a non-user cancel (skipped / aborted job)
		Cancel = UserCancel,
		Error_User_Cancel = UserCancel,
		Abort = UserCancel,
		Timeout = TimeOut,
		DatabaseError = DBError,
		Aborted = UserCancel,
		canceled = UserCancel,
		Success = Ok,
		ErrorArgument = ArgumentError, // the scheduler's task database (020)
		DatabaseNotFound = FileNotFound,
		Exists = AlreadyExists,
		AlreadyDone = NothingToDo, // 042: an Excel export finalized with none started; 044: a test lock the user already holds
		OutOfMemoryException = OutOfMemory,
		IOException = IOError,
		ERR_Cancel = UserCancel,
		SceneClosingError = UnexpectedError, // the AutoCAD plug-in (011): closing the exported scene threw
		DB_ERROR = DBError,
		timeout = TimeOut,
		USER_CANCEL = UserCancel,
		RPC_CANCEL = UserCancel,
		NoError = Ok,
		LowIsSameData = NoChanges, // the command line (026): the update found the same data (nothing loaded)
		DiskIsFull = DiskFull,
		Cancellation = UserCancel,
		Skip = 7,
		NeedSetup2fa = 8,
		WAIT_2FA_ANSWER = 9,
		SetLimitNotReached = 10,
		Quit = 11,
		TooSoon = 12,
		NotModified = 13,
		Exit = 14,
		TwoFactorRequired = RequiredResponse2FA, // the server asks for the second factor (key and method given): one outcome under the library's and the viewer's names
		NothingToDo = 16,
		Need2fa = RequiredResponse2FA,
		NEED_2FA = RequiredResponse2FA,
		AmazonBadResponse = -57,
		ERR_JsonParseResponse = -58,
		ErrDelete = -59,
		NotFound = -60,
		ERR_Connection_Failure = -61,
		BadArgument = -62,
		NotCloudProject = -63,
		Error = -64,
		Bad_arguments = -65,
		NotAccess = -66,
		Failed = -67,
		BadResponse = -68,
		BadData = -69,
		UNKNOWN = -70,
		RequestError = -71,
		// The Tekla plug-in's (012) names: an export that changed nothing, and its IFC-part importer failing to start or ending early.
		Succeded = Ok, SAME = NoChanges, ErrLaunchCad = -72, ErrEndCad = -73,
		RpcRequestError = RequestError, WrongData = BadData,
		InvalidArgument = -72,
		WRONG_RESPONSE_FROM_SERVER = -73,
		Unexpected = -74,
		NotLoggedIn = -75,
		ErrInsert = -76,
		UnknownError = -77,
		SsoError = -78,
		NO_CLOUD_PROJECT = -79,
		NOT_PERMITTED = -80,
		FORGE_ERROR_PARSE_RESPONSE = -81,
		CDE_FileIdIsNull = -82,
		UserTicketIsInvalid = -83,
		ProjectDisposed = -84,
		NotConnected = -85,
		InternalError = -86,
		UNKNOWN_INTERNAL_ERROR = InternalError, // 015 RevisionControl.Login2fa (no ticket)
		ErrCustomer = -87,
		ErrConvertAnswer = -88,
		EFileUnknown = -89,
		ebadConnection = -90,
		bad_token = -91,
		ServerIsUnavailable = -92,
		SPParseResponse = -93,
		ReceiveDataNOK = -94,
		ParameterIsOutOfReason = -95,
		NoInternetConnection = -96,
		NoConnections_AuthInvalidPassword = -97,
		ItemNotFound = -98,
		InvalidResponce = -99,
		FAIL_INTERNET = -100,
		ExceptionWhileParse = -101,
		Error_parse = -102,
		Error_CDE_BadArgument = -103,
		ERR_InvalidArgument = -104,
		ERROR_PARSING_SERVER_RESPONSE = -105,
		EFileDeleted = -106,
		ArgumentError = -107,
		APP_UNKNOWN = -108,
		WebCommunicationNotAvailable = -109,
		Undefined = -110,
		TASK_INTERRUPTED = -111,
		SsoAlreadyLogedIn = -112,
		ProjectReferenceNotFound = -113,
		ProjectNotFound = -114,
		Permission_denied = -115,
		PROJECT_ACCESS_WAS_UPDATED = -116,
		NotSupported = -117,
		NotLogin = -118,
		NetworkConnectionFail = -119,
		NO_INTERNET_CONNECTION = -120,
		LoggedOut = -121,
		LOGGED_OUT_FORGE = -122,
		FileAccessError = -123,
		Failure = -124,
		// Names vimexp (Saver, Project) uses.
		ERROR = Error,
		FAIL = Failed,
		CANCEL = UserCancel,
		// Added for the marker callers in 033 (vim.Marker / MarkerAPI).
		ERROR_ISE = -1501,
		ERROR_IAF = -1502,
		ProtocolError = -1503,
		INVALID_PROJECT_NAME = -1504, // 015 RevisionControl.LicenseInviteDevices: the reference is not a cloud project's
		Error_WrongVersion = -125,
		Error_CDE_RequestError = -126,
		ErrNoViewerRevision = -127,
		ErrEmpty = -128,
		Err = -129,
		EmptyReference = -130,
		ERR_NotArgument = -131,
		DownloadFailed = -132,
		CDE_NotConnected = -133,
		CDE_FailedToParseResponse = -134,
		BadTicket = -135,
		AmazonCheckpointError = -136,
		AlreadyExists = -137,
		AddIssueFail = -138,
		x_tryCatch = -139,
		ws_WEB_S3FileNotExists = -140,
		mtd_not_implemented = -141,
		foreign_project = -142,
		e_BadParam = -143,
		cur_project_changed = -144,
		WrongPassword = -145,
		WorkspaceNotFound = -146,
		WorkspaceAccessDenied = -147,
		WebNotLogined = -148,
		WRONG_PARAMETERS = -149,
		WRONG_DATA = -150,
		VersionOutdated = -151,
		UserBlocked = -152,
		Unknown = -153,
		Unauthorized = -154,
		TwoFactorInvalid = -155,
		TryCommitError = -156,
		TargetIsDeleted = -157,
		TICKET_EXPIRED = -158,
		SubscriptionRequired = -159,
		SubscriptionExpired = -160,
		StorageLimitReached = -161,
		SsoNullRegion = -162,
		ServiceUnavailable = -163,
		ServerError = -164,
		SeatsLimitReached = -165,
		SPMsg = -166,
		SPInvalidFolderId = -167,
		RemoteError = -168,
		RegionMismatch = -169,
		RateLimited = -170,
		RPC_ERROR = -171,
		QuotaExceeded = -172,
		ProjectIsOpenedInLoc5 = -173,
		PasswordWeak = -174,
		PasswordExpired = -175,
		ParameterError = -176,
		PROJECT_NULL = -177,
		PROJECT_NOT_HAVE_EXTERNAL_LINKS = -178,
		OperationFailed = -179,
		Not_Found = -180,
		NotOpened = -181,
		NotIndexed = -182,
		NotDirectory = -183,
		NotCorrect = -184,
		NotAuthorized = -185,
		NotAllowed = -186,
		NoData = -187,
		Net_fail = -188,
		Net_connection_error = -189,
		NOT_IDENTIFIED_USER = -190,
		MaintenanceMode = -191,
		Locked = -192,
		LocalStorage = -193,
		LimitExceeded = -194,
		LicenseRequired = -195,
		InvitationRequired = -196,
		Invalid_Param = -197,
		Invalid_Argument = -198,
		InvalidRequest = -199,
		InvalidParam = -200,
		InvalidData = -201,
		InvalidArgs = -202,
		INVALID_PROXY_SETTINGS = -203,
		HAS_CHANGES_CANT_CONVERT = -204,
		FileTooBig = -205,
		FileNotFound = -206,
		FileAccessDenied = -207,
		FORGE_INVALID_TOKEN = -208,
		Expired = -209,
		Exception = -210,
		Error_NotFoundOrForbidden = -211,
		Error_CDE_NotSupported = -212,
		ErrorParseResponse = -213,
		ErrorOpenFile = -214,
		ErrorOnParseResponse = -215,
		ErrValue = -216,
		ErrNotSupported = -217,
		ERR_EmptyVersionChange = -218,
		ERROR_WRONG_ANSWER = -219,
		ERROR_ENDED_HTTPREQUEST = -220,
		ERROR_BAD_LOGIN_PASSWORD = -221,
		EMPTY_DATA = -222,
		Disposed = -223,
		DifferentCloudStorage = -224,
		DataMisaligned = -225,
		CredentialsCloudStorageDismatch = -226,
		CrcCheckFailed = -227,
		ConflictDetected = -228,
		CantUploadCloudFile = -229,
		CacheOpenFailed = -230,
		BadFileName = -231,
		AmazonBadStructure = -232, Connecting = -242, False = -243, login = -244,
		RpcFailed = -233, // a request to the hub (DorviLin) got no answer: 015's AppMasterClient
		FailedApp = -234, FailedOpen = -235, FailedFilesystem = -236, ok = Ok, AlreadyCommited = RevisionIsAlreadyCommited, // 015 AppViewerMaster: the uploader app failed to start / open / write
		ACCEPTED = Ok, ERROR_UNKNOWN = UnknownError, // 018's export answer (Invoker)
		None = -237, // 015 Asite.FileAndWorkspaceRequests: no answer found yet (its "file not found" until the cache says otherwise)
		// Names the host bridges use (021 Archicad, 009 Vectorworks, 038 SketchUp).
		PROTOCOL_ERROR = ProtocolError, STOPED = Failed, Skipped = Skip, Fail = Failed, FailException = Exception,
		// the Revit plug-in's (037) export outcomes
		InnerSuccess = 20, Warning = 21, Interrupted = UserCancel, CancelledByUser = UserCancel, RevitException = -238,
		// the export supervisor's (016) exit codes: user_error is an export that ended with notes for the user
		user_error = Warning, ERR_CANCEL = UserCancel, ERR_OTHER = UnexpectedError, ERR_HOST_NOT_SUPPORTED = NotSupported,
		// 042's import history (UITask): the stored import results under their E- names
		ECancel = UserCancel, EOk = Ok, EOfflineCancel = Offline, EAuthDeny = AccessDeniedByAuth, EExceptionError = Exception, EFileVersion = WrongVersion,
		// the scheduler's (020) names for a project update's and an export's outcomes
		ERROR_FILE_NOT_FOUND = FileNotFound, ERROR_UNKNOWN_FORMAT = UnknowProjectVersion, ERROR_NEED_TO_UPDATE = NeedsUpdate, CONNECTION_ERROR = NoConnections,
		ERROR_ACCESS_IS_NOT_GRANTED = AccessDenied, ERROR_PROJECT_DELETED = NoRemoteProject, ERROR_WITH_VIEWER = -239, BrokenLinksError = -240,
		_EN_EMPTY_PATH_IS_SPECIFIED = WrongParameters, _EN_FAIL = Failed, NotReady = -241,
		// the Rhino plug-in's (051) export outcomes: nothing was exported, closing the exported scene threw
		Not = Skip, ExceptionCloseScene = SceneClosingError,
		// the scheduler service's (019) names: its task database's and the cloud task API's outcomes
		TableIsNotSetupOrCorrupt = DBError, SqliteUnknownError = DBError, InvalidQueryParameter = WrongParameters, AddEntityAlreadyExist = AlreadyExists,
		VaultNotFound = NoRemoteProject, CLOUD_ERROR_USER_IS_NOT_LOGIN = NotLogin, CLOUD_API_WRONG_PARAMETER = WrongParameters,
		// the task editor's (034) outcomes
		E_CANCELED = UserCancel, E_INVALID_ARGUMENT = InvalidArgument, Error_UserCancel = UserCancel, FilesNotFound = FileNotFound, OfflineNotAvailable = Offline,
		Error_EvvirelPlus_IsNotActivated = -3401, Error_InvalidProjectSelection = -3402, Error_ProjectScenesMergeIsIncompleted = -3403, InactiveProjectLogin = -3404,
		NetworkPathUnavailable = -3405, SchedulerMergeTargetSceneIncluded = -3406, SchedulerModelsCrossReferenceTargetScene = -3407, SchedulerTargetModelsCrossReferenceTargetScene = -3408,
		// the scheduler app's (030) outcomes and exit codes
		E_INTERNAL_FAIL = InternalError, NoAccess = AccessDenied, E_DATA_MODEL_NOT_EXIST = -3409, E_APP_NOT_EXIST = -3410, TaskNotFound = -3411, AlreadyRunning = -3412,
		FillTaskForm = -3413, SchedulerServiceNotStartedError = -3414,
		PluginException = -245, // 042's export statistics: the CAD plug-in threw during the export
		// the viewer's (047/044) names: success and user-cancel outcomes, the login codes by their numbers, the open-project and marker-error reasons
		CANCELED = UserCancel, CANCELED_BY_USER = UserCancel, Cancelation = UserCancel, Completed = Ok, Done = Ok, E_USER_CANCEL = UserCancel,
		InterruptedByUser = UserCancel, OpCancel = UserCancel, RES_OK = Ok, SUCCEESS = Ok, SUCCESS = Ok, USERCANCELED = UserCancel,
		WEB_CENCELED = UserCancel, _0_OK = Ok, _11_UserNotFoundError = -11, _13_WrongClientVersionError = -13, _21_SocketExceptionError = -21, _28_LicenseExpired = -28,
		_32_EmailNotConfirmed = -32, _3_InternalError = -3, _46_mfa_incomplete = -46, _51_InvalidLogin = -51, _55_AccountBannedByAuth = -55, _7_ServerUnreachable = -7,
		_8_CommunicationError = -8, access_denied = AccessDenied, eSuccess = Ok, entity_too_large = RequestEntityTooLarge, invalid_marker = NoSuchMarker, invalid_parameter = WrongParameters,
		io_error = IOError, kIOError = IOError, kLocalStoragePathIsWrong = WrongLocalStoragePath, kNoLocalStorageDiskSpace = DiskFull, kNoRemoteProjectFile = NoRemoteProject, kOffline = Offline,
		kOk = Ok, kStorageMismatch = StorageMismatch, modification_expired = ModificationExpired, modification_ignored = ModificationIgnored, success = Ok,
		// the viewer's own outcomes (each its own value: switches list them beside one another; the non-error ones positive)
		AMAZON_ERROR_AUTHORIZATION = LoggedOut, // a CDE host the user is not signed in to (CDEBase.checkLogin)
		API_USER_HAS_NOT_ACTUAL_LICENSE = -4002, AUTH_310 = -4003, AWS_EXCODE = -4004, AWS_NO_BOX_OBJECT = -4005, AccessToProjectDenied = -4006,
		AccountConfigurationChanged = -4007, ApiAccessForbidden = -4008, ApiFileAccessForbidden = -4009, ApiFileIsNotFound = -4010, ApiInsufficientRights = -4011, ApiOutOfMemory = -4012,
		AttachAttemptWithoutConnections = -4013, AuthAccountExpiry = -4014, AuthorizationFailed = -4015, BadPath = -4016, BadRequest = -4017, BadValidationFormat = -4018,
		BadVersion = -4019, BeckendError_MaxBackgroundJobsReached = -4020, CacheReadOnly = -4021, CallFailed = -4022, CancelRequestedException = -4023, CantDiscardLocalChanges = -4024,
		CdeFileIdWrongFormat = -4025, ClashAPINewerVersion = -4026, ClashAPINoRights = -4027, ClashAPINotOpen = -4028, ConnectionExpired = -4029, ConnectionSidecarVersionError = -4030,
		ConnectionTimeout = -4031, ConnectionVivinProductError = -4032, ConnectionWrongPassword = -4033, ConnectionsLimitExceeded = -4034, DEVICE_LIMIT_REACHED = -4035, DatabaseErr = -4036,
		DiskFullError = -4037, ERROR_BAD_ARGS = -4038, ERROR_DATA = -4039, ERROR_INVALID_ARGUMENT = -4040, ERROR_USER_REQUIRE_SECOND_FACTOR_AUTH = RequiredResponse2FA, ERR_INVALID_ARGUMENT = -4042,
		ERR_INVALID_COMP_OP = -4043, ERR_INVALID_STATE = -4044, ERR_NO_PERMISSION = -4045, ERR_RECORD_NOT_FOUND = -4046, EUnrecognizedError = -4047, E_CLASHTEST_DEFAULT = -4048,
		E_MARKER_NOT_FOUND = -4049, E_WRONG_VERSION = -4050, ErrorClashesAPIIsNull = -4051, ErrorClashesAPIWrongUserRights = -4052, ErrorInCode = -4053, ErrorInternal = -4054,
		Error_WrongArguments = -4055, ExportProjectNeeded = -4056, FILE_NOT_FOUND = -4057, FORBIDDEN = Forbidden, FailItemNotFound = -4059, FailedPrecondition = -4060,
		FatalError = -4061, FileExists = -4062, ForbiddenRequest = -4063, ForceCancel = -4064, HOST_IS_UNREACHABLE = NoConnections, IFC_EXPORT_FED_MODELS_ONLY = -4066,
		INTERNAL_ERROR = -4067, INVALID_ARG = -4068, INVALID_INPUT_PARAMETERS = -4069, INVALID_REGION = -4070, ImageProcessingFailure = -4071, InconsistentData = -4072,
		InputOutputError = -4073, InsufficientAccessLevel = -4074, InternalServerError = -4075, InternetConnectionProblem = -4076, InternetProblem = -4077, InvalidCredentials = -4078,
		InvalidGridId = -4079, InvalidPath = -4080, InvalidProjectKeys = -4081, InvalidSession = -4082, InvalidVersion = -4083, JsonError = -4084,
		LICENSE_IS_NOT_VALID = -4085, LOCAL_SAVE = -4086, LibraryHasNoFreeSpace = -4087, LicenseSuspended = -4088, LocalProjectSyncConflict = -4089, LoginExpiration = -4090,
		MARKERS_FEATURE_LOCKED = -4091, MARKER_PROJECT_NOT_READY = -4092, MarkerNotFound = -4093, MergingChangesFailed = -4094, NETWORK_ERR = -4095, NEW_PASSWORD_INCORRECT = -4096,
		NOT_AVAILABLE = -4097, NOT_DONE = -4098, NOT_ENOUGH_SPACE = -4099, NOT_FOUND = NotFound, NOT_LOGGED_OR_DEMO = -4101, NOT_OPTIMIZED = -4102,
		NO_ACCESS = -4103, NO_LOCAL_STORAGE = -4104, NetError = -4105, NetworkConnectionError = -4106, NetworkFail = -4107, NoAuthorise = -4108,
		NoFreeSlotsInLicense = -4109, NoFreeSlotsInLicenseByExpired = -4110, NoFreeSlotsInLicenseBySuspended = -4111, NoPermissions = -4112, NoProjectLoaded = -4113, NotChanged = 4114,
		NotEnoughResources = -4115, NotImplemented = -4116, NotOpen = -4117, NotValidated = -4118, OFFLINE_DISABLED = Offline, OS_CANT_CREATE_FOLDER = -4120,
		Other = -4121, OtherError = -4122, OutOfDiskSpace = -4123, PRIVILEGE_ERROR = -4124, PROCORE_MISSING_ACCESS = -4125, PROCORE_REQUIRE_RFI_MANAGER = -4126,
		PROJECT_HAS_ERRORS = -4127, PROJECT_OUTDATED = -4128, ParamMissed = -4129, ParseError = -4130, PasswordRequired = -4131, PermissionDenied = -4132,
		ProjectAccessDenied = -4133, ProjectCreatedFromAnotherCloud = -4134, ProjectIsLocked = -4135, ProjectLocatedAtUnreachablePath = -4136, ProjectNameEmpty = -4137, ProjectNotForEditor = -4138,
		RES_NOT_FOR_PARTIAL_FOLDERS = -4139, RES_NOT_OPENED_PROJECT = -4140, RR_InvalidProject = -4141, RUNTIME_ERROR = -4142, ReadOnly = -4143, RecycledTarget = -4144,
		RedirectLooping = -4145, RemoteApiError = -4146, RemoteServerError = -4147, RequestNotAllowed = -4148, RequestedObjectNotFoundOnServer = -4149, RestoreFail = -4150,
		RestoreOk = 4151, SERVER_ERROR = ServerError, SERVICE_NOT_RUNNING = -4153, SHAREPOINT_ERROR_CANT_AUTH = -4154, SHAREPOINT_ERROR_CANT_REQUEST_TOKEN = -4155, SHARE_NOT_AVAILABLE = -4156,
		SHORTCUT_INVALID = -4157, SceneNotFound = -4158, SearchSetNotSelected = -4159, ServerDbError = -4160, ServerIsDown = -4161, ServerSideBadRequest = -4162,
		TEST_WRONG_VERSION = -4163, TooManyItems = -4164, TooManyUsers = -4165, TransferSettings_NotFound = -4166, UNHANDLED_EXCEPTION = -4167, UNKNOWN_ERROR = -4168,
		USER_EXPIRED = -4169, USER_NOT_AUTHORIZED = -4170, USER_NOT_LOGGED_IN = -4171, USER_PASSWORD_INCORRECT = -4172, UnableToAccessCommonSharedFolder = -4173, UnknowCommand = -4174,
		UnknownFolder = -4175, UnknownLicenseExpired = -4176, UnknownObject = -4177, UnknownProject = -4178, UnknownVersion = -4179, UnsupportedProtocol = -4180,
		UploadViewerBranchFailure = -4181, UploadViewerBranchFailureLockIntoProject = -4182, UserDiskHasNoFreeSpace = -4183, UserLicenseExpired = -4184, UserLicenseNotPresent = -4185, UserNotRegistrated = -4186,
		UserTrialExpired = -4187, VersionMismatch = -4188, WRONG_RECORD_VERSION = -4189, WUnsupportedProtocol = -4190, WebRequestError = -4191, WrongProject = -4192,
		_ERROR_SCENE_CORRUPTED = -4193, _Error = -4194, _ItemDoesntExist = -4195, _ProjectDoesntExist = -4196, _error_cant_connect_to_SUPER = -4197, _error_cant_open_HTTP_request = -4198,
		curl = -4199, kRemoteProjectNotChanged = 4200, kYetVersion = -4201, local_failure = -4202, server_dropped = -4203, status_cannot_connect_to_SUPER = -4204,
		status_location_not_available = -4205, status_no_such_project_offline = -4206, status_no_such_project_shared_service = -4207, status_project_not_accessible = -4208, status_project_not_accessible_offline = -4209,
	}
}
