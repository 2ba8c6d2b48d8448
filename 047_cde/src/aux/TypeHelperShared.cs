using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace aux
{
    /// <summary>
    /// Small shared helpers: evented-property subscription, conversions between the marker/protobuf
    /// vectors (vim.Vector2/3) and Unity's, packed colours, dates, sizes and wildcard filters.
    /// </summary>
    public static partial class TypeHelperShared
    {
        /// <summary> A property that is always true / always false, for connections with no condition. </summary>
        public static readonly IGetEventedProperty<bool> TRUE_PROP = new EventedProperty<bool>(true);
        public static readonly IGetEventedProperty<bool> FALSE_PROP = new EventedProperty<bool>(false);

        public static EventedProperty<bool> CreateTrueProp() => new EventedProperty<bool>(true);
        public static EventedProperty<bool> CreateFalseProp() => new EventedProperty<bool>(false);

        /// <summary> Subscribes handler to the property's changes and calls it at once with the current value. </summary>
        public static void SetHandlerAndCall<T>(this IGetEventedProperty<T> prop, Action<T> handler)
        {
            prop.OnChanged += handler;
            handler(prop.Value);
        }

        private static readonly HashSet<string> loggedTasks = new HashSet<string>();

        /// <summary> Notes in the log, once per run, that the code path of a tracker task was reached. </summary>
        public static void LogTask(string task)
        {
            lock (loggedTasks)
            {
                if (!loggedTasks.Add(task))
                    return;
            }
            Debug.Log("task: " + task);
        }

        public static UnityEngine.Vector3 ToV3(this vim.Vector3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
        public static UnityEngine.Vector2 ToV2(this vim.Vector2 v) => new UnityEngine.Vector2(v.x, v.y);
        public static vim.Vector3 ToMrkrV3(this UnityEngine.Vector3 v) => new vim.Vector3(v.x, v.y, v.z);
        public static vim.Vector2 ToMrkrV2(this UnityEngine.Vector2 v) => new vim.Vector2(v.x, v.y);

        /// <summary> Unpacks a colour stored as one int, red in the high byte: 0xRRGGBBAA. </summary>
        public static Color32 RGBAToColor(int rgba) =>
            new Color32((byte)(rgba >> 24 & 0xff), (byte)(rgba >> 16 & 0xff), (byte)(rgba >> 8 & 0xff), (byte)(rgba & 0xff));

        /// <summary> The colour as RGBAToColor reads it back: red in the high byte, alpha in the low one. </summary>
        public static int ToIntRGBA(this Color color)
        {
            Color32 c = color;
            return c.r << 24 | c.g << 16 | c.b << 8 | c.a;
        }

        /// <summary> Dates stored without a kind are UTC: marks them so, leaving other kinds as they are. </summary>
        public static DateTime ConvertUnspecifiedUtc_To_Utc(this DateTime date) =>
            date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date;

        /// <summary> A filter where * matches any run of characters and ? one character; the rest is literal. </summary>
        public static Regex WildcardToRegex(this string pattern, RegexOptions options = RegexOptions.IgnoreCase) =>
            new Regex(Regex.Escape(pattern ?? string.Empty).Replace("\\*", ".*").Replace("\\?", "."), options);

        public static bool EqualsCaseInsensitive(this string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static bool ContainsCaseInsensitive(this string text, string part) =>
            text != null && part != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        public static bool EndsWithCaseInsensitive(this string text, string end) =>
            text != null && end != null && text.EndsWith(end, StringComparison.OrdinalIgnoreCase);

        /// <summary> A byte count as B, KB, MB, GB or TB with the given number of decimals. </summary>
        public static string size2string(this long size, int decimals = 0)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = size;
            int unit = 0;
            while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString("F" + (unit == 0 ? 0 : decimals)) + " " + units[unit];
        }

        /// <summary> Seconds as m:ss, or h:mm:ss from an hour on. </summary>
        public static string FormatDuration(float seconds)
        {
            var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
        }

        /// <summary> The date pattern of the user's culture, for dates shown in full. </summary>
        public static string currentCultureDateFormat => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;

        /// <summary> A team member by full name, or by e-mail when the name is empty. </summary>
        public static string FullNameOrEmail(this ralveto.Project.TeamUser user) => string.IsNullOrEmpty(user.FullName) ? user.EMail : user.FullName;

        /// <summary> A login or password as sent: without the spaces typed or pasted around it. </summary>
        public static string ValidateFinalCredentialInput(string input) => input?.Trim() ?? string.Empty;

        /// <summary> Opens the file manager at the path (selected in Explorer); false when it cannot be started. </summary>
        public static bool TryShowPathInExplorer(this string path)
        {
            try
            {
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return false;
            }
        }

        public static string GetFileExtensionNoDot(this string path)
        {
            var ext = System.IO.Path.GetExtension(path ?? string.Empty);
            return ext.StartsWith(".") ? ext.Substring(1) : ext;
        }
    }
}
