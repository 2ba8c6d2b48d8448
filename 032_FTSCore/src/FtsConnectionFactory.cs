/*
 * Builds an FtsConnection, opening or creating the database at dbPath.
 */
namespace FTS.Core
{
	public static class FtsConnectionFactory
	{
		public static FtsConnection Create(string dbPath)
		{
			return new FtsConnection(dbPath);
		}
	}
}
