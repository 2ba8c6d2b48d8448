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
	}
}
