/*
 * Builds and reads the '&'-separated ticket strings held by Ticket. CreateTicket turns a JSON
 * login response into a ticket and returns a ResultInfo for the outcome. A temporary ticket has
 * six fields and carries only the auth ticket, while a regular one has seven fields drawn from
 * user data and expiry times. ExtractUserNameAndToken and GetUserName split a ticket string and
 * take its leading fields. GetFullName assembles the display name that CreateTicket stores first.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using vim;
using amazon.lib;

// built as part of ralveto.Utils: in one assembly with 033 the two Utils classes made every Utils.X ambiguous
namespace ralveto
{
    public static partial class Utils
    {
        public static ITicket CreateTicket(string value, bool temporary)
        {
            var t = new Ticket(value, temporary);
            return t;
        }

        /// <summary>
        /// The ticket stays null on every failure result, and email stays empty on those paths and
        /// on the temporary path.
        /// </summary>
        static internal ResultInfo CreateTicket(JsonElement data, bool temporary, [MaybeNullWhen(false)] out ITicket ticket, out string email)
        {
            ticket = null;
            email = string.Empty;

            if (temporary)
            {
                if (data.TryGetValue("authTicket", out string authTicket))
                {
                    // Gives six fields: an empty first field, the auth ticket second, and four
                    // empty ones, so ExtractUserNameAndToken sees an empty user name and the auth
                    // ticket as token.
                    ticket = new Ticket($"&{authTicket}&&&&", true);
                }
                else
                {
                    return new ResultInfo(Result.AddIssueFail);
                }
            }
            else
            {
                // "expiration" is read from the outer object before data is replaced by the
                // "token" element. "expires" is then read from the token element and used as a
                // fallback when "expiration" is missing or empty.
                data.TryGetValue("expiration", out string expiration);
                if (data.TryGetValue("token", out JsonElement tokenString))
                {
                    data = tokenString;
                }
                else
                {
                    return new ResultInfo(Result.AddIssueFail);
                }
                data.TryGetValue("expires", out string expireTime);

                if (string.IsNullOrEmpty(expiration))
                    expiration = expireTime;

                // A failed parse leaves DateTime's default value, so the stored tick count is 0.
                DateTime.TryParse(expireTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expireDt);
                long expireTicks = expireDt.Ticks;

                DateTime.TryParse(expiration, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expirationDt);
                long expirationTicks = expirationDt.Ticks;

                data.TryGetValue("key", out string publicKey);

                // User fields come from a nested "user" object when one exists, otherwise from the
                // token element itself.
                if (!data.TryGetValue("user", out JsonElement user))
                {
                    user = data;
                }

                user.TryGetValue("role", out string role);
                // A pending role fails before any ticket is built.
                if (role == "pending")
                    return new ResultInfo(Result.CantUploadCloudFile);
                user.TryGetValue("id", out string userId);

                string name = GetFullName(user);
                // The name is the only field stripped of '&', which keeps it from splitting into
                // extra fields.
                name = name.Replace('&', '_');

                if (!user.TryGetValue("email", out email))
                {
                    email = "unknown";
                }
                user.TryGetValue("avatar", out string avatarUrl);
                user.TryGetValue("uuid", out string uuid);

                // Field order is name, key, avatar URL, user id, expiry ticks, expiration ticks,
                // uuid.
                ticket = new Ticket(string.Join("&", name, publicKey, avatarUrl, userId, expireTicks, expirationTicks, uuid));
            }
            return ResultInfo.Ok;
        }

        static internal bool ExtractUserNameAndToken(string ticketString, out string userName, out string token, out string errMsg)
        {
            // For a seven-field ticket this returns the display name and the key; for a temporary
            // one it returns an empty name and the auth ticket.
            string[] split = ticketString.Split('&');
            userName = token = null;
            errMsg = "";
            if (split.Length < 2)
            {
                errMsg = "invalid ticket format";
                return false;
            }
            userName = split[0];
            token = split[1];
            return true;
        }

        static internal string GetUserName(ITicket ticket)
        {
            // Debug.Fail reports only in debug builds; in release builds callers just get null.
            if (ticket is not Ticket t)
            {
                System.Diagnostics.Debug.Fail("ITicket isn't Ticket instance.");
                return null;
            }
            string[] split = ticket.Value.Split('&');
            if (split.Length < 2)
            {
                System.Diagnostics.Debug.Fail("invalid ticket format");
                return null;
            }
            return split[0];
        }

        /// <summary>
        /// A "fullname" field wins outright. Otherwise a space goes before the last name whenever a
        /// non-empty first name was found, so "Ann" and "Lee" give "Ann Lee" and a lone lastname
        /// "Lee" gives "Lee". With none of these fields the result is empty.
        /// </summary>
        public static string GetFullName(JsonElement userData)
        {
            if (userData.TryGetValue("fullname", out JsonElement element))
            {
                return (string)(JsonElementDefault)element ?? string.Empty;
            }
            string name = "";
            if (userData.TryGetValue("firstname", out element))
            {
                name = (string)(JsonElementDefault)element ?? string.Empty;
            }
            if (userData.TryGetValue("lastname", out element))
            {
                if (name.Length > 0)
                    name += " ";
                name += (string)(JsonElementDefault)element ?? string.Empty;
            }
            return name;
        }
    }
}
