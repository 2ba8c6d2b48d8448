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
		Information = Info, Recommendation = Info, Alert = Warning, Failure = Error, Critical = Error, None = -2, // the scheduler GUI's (034, 030) names; None: no message
	}
}
