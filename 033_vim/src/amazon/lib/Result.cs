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
	}
}
