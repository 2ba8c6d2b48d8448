/*
 * Normalizes and compares ids that can carry extra parts after a "$$" delimiter, and joins or
 * splits space-separated folder and document id pairs. Id keeps the raw string but compares and
 * hashes by its short form, ignoring case, so two Ids that differ only in their suffix or letter
 * case are equal. ShortId stores the already shortened string and compares it the same way.
 * GetShortId is the shared step: it cuts a single id at its first "$$", or shortens both halves of
 * a composite pair and joins them again with a space.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace ralveto.CDE
{
    public class Asite
    {
        private const string IdDelimeter = "$$";

        /// <summary>
        /// Id should be represents with shortId.$$$project.$$$library
        /// </summary>
        public class Id
        {
            /// <summary>
            /// Never null, because both constructors store an empty string in its place.
            /// </summary>
            private readonly string _id;

            public Id()
            {
                _id = string.Empty;
            }
            
            public Id(string id)
            {
                _id = id ?? string.Empty;
            }

            public string ShortIdStr => GetShortId(_id);

            public ShortId ShortId => new ShortId(_id);

            public string CDELinkId => ShortIdStr;

            public static Id FromCDELink(string id) => new Id(id);

            /// <summary>
            /// Returns the raw string with any "$$" suffix kept, and null for a null Id.
            /// </summary>
            public static explicit operator string(Id id) => id?._id;

            public static bool IsNullOrEmpty(Id id) => id == null || string.IsNullOrEmpty(id._id);

            public static bool Equals(Id a, Id b)
            {
                // Two null references count as equal. The checks use ReferenceEquals and "is null"
                // rather than ==, because == is overloaded to call this method.
                if (ReferenceEquals(a, b))
                    return true;
                if (a is null || b is null)
                    return false;
                return string.Equals(a.ShortIdStr, b.ShortIdStr, StringComparison.OrdinalIgnoreCase);
            }

            public override bool Equals(object b)
            {
                if (!(b is Id otherId))
                    return false;
                return Equals(this, otherId);
            }

            /// <summary>
            /// Hashes the same short form that Equals compares, ignoring case, so equal Ids hash
            /// alike in dictionaries and sets.
            /// </summary>
            public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(ShortIdStr ?? string.Empty);

            public static bool operator ==(Id a, Id b) => Equals(a, b);

            public static bool operator !=(Id a, Id b) => !Equals(a, b);

            /// <summary>
            /// True when no "$$" appears anywhere, e.g. for "a" but not for "a$$p".
            /// </summary>
            public bool IsShort => _id.IndexOf(IdDelimeter, StringComparison.Ordinal) < 0;

            public override string ToString() => _id;
        }

        public class ShortId
        {
            private readonly string _id;

            public ShortId(string id)
            {
                // A null id stays null, since GetShortId returns null for it. ToString then
                // returns null, while the hash uses an empty string.
                _id = Asite.GetShortId(id);
            }

            public static implicit operator ShortId(string id) => new ShortId(id);

            public static implicit operator ShortId(Id id) => id.ShortId;

            public static explicit operator string(ShortId id) => id._id;

            public override string ToString() => _id;

            public static bool IsNullOrEmpty(ShortId id) => id == null || string.IsNullOrEmpty(id._id);

            public static bool Equals(ShortId a, ShortId b)
            {
                if (System.Object.ReferenceEquals(a, b))
                    return true;
                // The casts to object make these null tests plain reference checks, because the
                // overloaded == would call back into this method.
                if (((object) a == null) || ((object) b == null))
                    return false;
                return string.Equals(a._id, b._id, StringComparison.OrdinalIgnoreCase);
            }

            public override bool Equals(object b)
            {
                if (!(b is ShortId otherId))
                    return false;
                return Asite.ShortId.Equals(this, otherId);
            }

            public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(_id ?? string.Empty);

            public static bool operator ==(ShortId a, ShortId b) => ShortId.Equals(a, b);

            public static bool operator !=(ShortId a, ShortId b) => !ShortId.Equals(a, b);
        }

        public static readonly string[] FileIdSeparators = new[] { FileIdSeparator };

        public const string FileIdSeparator = " ";

        public static string ComposeFileIdStr(string folderId, string docId) => folderId + FileIdSeparator + docId;

        public static (string folderId, string docId) DecomposeFileId(string id)
        {
            if (string.IsNullOrEmpty(id))
                throw new ArgumentNullException("id");

            // RemoveEmptyEntries treats repeated spaces as one, so "f  d" still gives two parts,
            // while "f d x" or "f" throws below.
            var entryIds = id.Split(FileIdSeparators, StringSplitOptions.RemoveEmptyEntries);
            return entryIds.Length != 2
                ? throw new InvalidDataException("id must contains 2 entries. (" + id + ")")
                : (entryIds[0], entryIds[1]);
        }

        // leaves only shortId (removes library and project ids)
        public static string GetShortId(string id)
        {
            if (id == null)
                return null;

            // The search is ordinal. A delimiter at index 0 fails the Xi > 0 test, so such an id
            // is returned unchanged.
            int Xi = id.IndexOf(IdDelimeter, StringComparison.Ordinal);
            if (Xi > 0)
            {
                // A second "$$" from Xi + 1 onward marks a composite pair. For example, "f$$p
                // d$$p" splits on the space into "f$$p" and "d$$p", each half shortens to "f" and
                // "d", and the result is "f d". This path needs exactly two space-separated parts,
                // otherwise DecomposeFileId throws.
                int Xif = id.IndexOf(IdDelimeter, Xi + 1, StringComparison.Ordinal);
                if (Xif > 0)
                {
                    (string idla, string idpa) = DecomposeFileId(id);
                    string la1 = GetShortId(idla);
                    string pa1 = GetShortId(idpa);
                    return ComposeFileIdStr(la1, pa1);
                }
                else
                    return id.Substring(0, Xi);
            }
            else
                return id;
        }

        /// <summary>
        /// Conditional("DEBUG") makes calls take effect only in builds that define DEBUG.
        /// CallerMemberName supplies the caller's name for the message.
        /// </summary>
        [Conditional("DEBUG")]
        internal static void CheckShortId(string id, [CallerMemberName] string memberName = "")
        {
            if (!IsShortId(id))
                throw new InvalidOperationException(memberName + ": expected short id");
        }

        /// <summary>
        /// id must not be null.
        /// </summary>
        public static bool IsShortId(string id) => id.IndexOf(IdDelimeter) < 0;
    }
}
