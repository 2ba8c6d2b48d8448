namespace DorviLin
{
	/// <summary>
	/// Adds no behaviour to the master base.
	/// </summary>
	public class AppViewerMasterClient : AppMasterClient
	{
		public AppViewerMasterClient( AppConfig config ) : base( config ) { }
	}
}
