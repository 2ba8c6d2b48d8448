/*
 * Numeric codes for viewer call results and whitelist check states, read and written as varints.
 */
namespace vim.ViewerRpc
{
	public enum ViewerResult
	{
		Failed=0,
		Nominal,
		AlreadyExists,
		Aborted, Success = Nominal, // the scheduler's (020) names
	}

	public enum IsInWhiteListState
	{
		InWhiteList=0,
		NotInWhiteList,
		UnableToFindOut,
	}
}
