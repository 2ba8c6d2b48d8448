/*
 * Wraps a ticket string of '&'-separated fields together with a temporary flag, and exposes both
 * only through the explicit ITicket implementation.
 */
namespace amazon.lib
{
    using vim;

    class Ticket : ITicket
    {
        string value;
        bool temporary;
        public Ticket(string value, bool temporary = false)
        {
            this.value = value;
            this.temporary = temporary;
        }
        string ITicket.Value { get => value; }
        bool ITicket.Temporary { get => temporary; }
        
        public void UpdateAvatar(string avatarUrl)
        {
            // If parsing fails the value stays unchanged; otherwise the string is rebuilt with the
            // new avatar URL as its third field.
            var parseResult = UserInfo.ExtractUserNameAndToken(value, out var userName, out var token, out _, out var role, out var userId, out var repository, out var publicKey, out _);
            if (parseResult)
            {
                value = string.Join("&", userName, token, avatarUrl, role, userId, repository, publicKey);
            }
        }
    }
}
