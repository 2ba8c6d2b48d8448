namespace ralveto
{
	/// <summary>
	/// Listed in ascending severity, so a minimum level can filter with comparisons.
	/// </summary>
	public enum MessageLevel
	{
		Debug,
		Success,
		Info,
		Warning,
		Error,
		Warn = Warning, // the name the scheduler's steps and GUI use
		Internal = -1, // scheduler run messages kept for the log only; below every level users see
	}
}
