// Written from its callers: the viewer's small conversions and checks on strings, vectors and
// documents (rulers, section plane viewport, gallery tiles, login and 2FA fields, the about
// screen, the updater), MathF for the float segment and clearance tests, the by-reference
// comparer the tile buffer pool keeps its buffers with, and Array.Fill for the grid and 2D arrays.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace aux
{
    public static partial class TypeHelperShared
    {
        public static Vector3 ToV3(this vim.Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);

        public static Vector2 ToV2(this vim.Marker.Vector2 v) => new Vector2(v.x, v.y);

        /// <summary> The index of the first item that matches, -1 if none does. </summary>
        public static int IndexOf<T>(this IReadOnlyList<T> list, Func<T, bool> match) => FindIndex(list, match);

        /// <summary> The region as LastLoginSaver keeps it in the prefs (read back with JsonMapper.ToObject). </summary>
        public static string ToJson(this vim.ServerNode node) => LitJson.JsonMapper.ToJson(node);

        public static Vector2 AddOnlyY(this Vector2 v, float y) => new Vector2(v.x, v.y + y);

        public static vim.Vector2d ToVimVector2d(this Vector2 v) => new vim.Vector2d { x = v.x, y = v.y };

        public static Vector2 ToVector2(this vim.Vector2d v) => new Vector2((float)v.x, (float)v.y);

        /// <summary> A viewer (Y up) vector in the model's own axes (Z up), as vim.Vector3.ConvertToNavis. </summary>
        public static Vector3 ConvertToNative(this Vector3 v) => new Vector3(-v.x, -v.z, v.y);

        /// <summary> A link's address with the characters a request can't carry escaped; text that isn't an address stays. </summary>
        public static string Escape(this string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsoluteUri : url;

        public static string Title(ralveto.Project.Document doc) => ralveto.DocumentExtensions.Name(doc);

        public static string FullPath(ralveto.Project.Document doc) => doc.path == null ? string.Empty : string.Join("/", doc.path);

        public static bool IsFullNameEmpty(ralveto.Project.TeamUser user) => string.IsNullOrEmpty(user.FullName);

        /// <summary> The 2FA code field takes digits only (ShouldChangeValue: old text, new text). </summary>
        public static bool ValidateDigits(string oldValue, string newValue) => newValue == null || newValue.All(char.IsDigit);

        /// <summary> While typing a credential, line breaks and tabs (pasted text) are dropped; the final check trims. </summary>
        public static string ValidatePartialCredentialInput(string input) =>
            input == null ? string.Empty : new string(input.Where(c => !char.IsControl(c)).ToArray());

        /// <summary> The platforms where UnityHelpersShared.ViewLogs has a log folder to open. </summary>
        public static bool IsLogsButtonEnabled =>
            Application.platform is RuntimePlatform.WindowsPlayer or RuntimePlatform.WindowsEditor or RuntimePlatform.Android
                or RuntimePlatform.OSXPlayer or RuntimePlatform.OSXEditor;

        /// <summary> The language's code (LanguageId's lower-case names: "en", "en-gb", "zh-hans"...), "en" for none. </summary>
        public static string language2string(Evvirel.LanguageId id) =>
            Enum.GetNames(typeof(Evvirel.LanguageId))
                .FirstOrDefault(n => char.IsLower(n[0]) && (Evvirel.LanguageId)Enum.Parse(typeof(Evvirel.LanguageId), n) == id)
                ?.Replace('_', '-') ?? "en";
    }
}

/// <summary> System.MathF of newer frameworks: the float Abs and Max the segment and clearance tests call. </summary>
public static class MathF
{
    public static float Abs(float x) => Math.Abs(x);

    public static float Max(float x, float y) => Math.Max(x, y);
}

/// <summary> Compares items by reference (the typed form of .NET 5's ReferenceEqualityComparer). </summary>
public sealed class ReferenceEqualityComparer<T> : IEqualityComparer<T> where T : class
{
    public static readonly ReferenceEqualityComparer<T> Instance = new ReferenceEqualityComparer<T>();

    public bool Equals(T x, T y) => ReferenceEquals(x, y);

    public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
}

public static class ArrayFillExtension
{
    extension(Array)
    {
        /// <summary> Array.Fill of newer frameworks: every element of the array set to value. </summary>
        public static void Fill<T>(T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++)
                array[i] = value;
        }
    }
}
