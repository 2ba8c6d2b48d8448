/*
 * Normalizes and validates recipient lists separated by semicolons or commas, checking each entry
 * against one shared EmailAddressAttribute.
 */
using System.ComponentModel.DataAnnotations;

namespace SharedGui.Scheduler.Extensions
{
    public static class StringExtensions
    {
        public static string ReplaceEmailsSeparators(this string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var temp = value.Split(';', ',').Select(s => s.Trim()).Distinct();
            return string.Join(", ", temp);
        }

        public static bool AreValidEmails(this string value)
        {
            // Blank entries are skipped, so a string made only of separators or spaces counts as
            // valid.
            return value.Split(';', ',').Select(s => s.Trim()).Where(e => !string.IsNullOrWhiteSpace(e)).All(email => email!.IsValidEmail());
        }

        public static bool IsValidEmail(this string value) => EmailAttribute.IsValid(value);

        private static EmailAddressAttribute EmailAttribute { get; } = new();
    }
}
