namespace BelteRel.CommandPrompt
{
	/// <summary>
	/// Process exit codes; the values are part of the tool's interface, so existing numbers must
	/// not be reordered or reused.
	/// </summary>
	internal enum ExitCode
	{
		Ok                    = 0,
		UnknownCommand        = 1,
		UnknownOption         = 2,
		BadFormat             = 3,
		ServiceDown           = 4,
		Exception             = 5,
		NotLogin              = 6,
		ProjectNotFound       = 7,
		ProjectLocked         = 8,
		ProjectOpenError      = 9,
		Error                 = 10,
		NoArgumentsProvided   = 11,
		// the names the commands and Program use: the same codes, and three of their own
		ServiceNotConnected = ServiceDown, NotLoggedIntoEvvirel = NotLogin, CommandRequired = NoArgumentsProvided,
		UnknownException = Exception, ProjectInvalid = ProjectNotFound, OpenProjectException = ProjectOpenError,
		DocumentIdsInvalid    = 12,
		OpenPropertiesException = 13,
		OpenDbConnectionException = 14,
	}
}
