// Error part of SNTP.QueryServerCompletedEventArgs (always set, unlike Data).
namespace amazon.lib.SNTP
{
	public class ErrorData
	{
	}
}
