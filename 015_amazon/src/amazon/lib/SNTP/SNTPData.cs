// The answer of one SNTP query carried by SNTP.QueryServerCompletedEventArgs.Data; the query
// itself is SNTPClient (Web.CheckConnect.cs), which hands its caller the clock offset directly.
namespace amazon.lib.SNTP
{
	public class SNTPData
	{
	}
}
