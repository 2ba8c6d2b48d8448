/*
 * Declares a ticket exposing its string value, a temporary flag and an avatar update.
 */
namespace vim
{
	public interface ITicket
	{
		string Value { get; }
		bool Temporary { get; }

		void UpdateAvatar(string avatarUrl);
	}
}
