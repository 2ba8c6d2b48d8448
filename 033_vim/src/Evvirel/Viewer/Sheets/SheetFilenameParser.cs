/*
 * Splits a sheet file name, without folder or extension, into a name, a description and a
 * revision, using a regular expression with those named groups. One Parse overload uses the
 * default Pattern. The other builds a pattern from an ordered list of parts through GetPattern,
 * where a delimiter part wraps whichever part follows it. Both call ParseInner, which starts from
 * the bare file name and overwrites an output only with a trimmed, non-empty group value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Evvirel.Viewer.Sheets
{
    public static class SheetFilenameParser
    {
        /// <summary>
        /// The name runs from the start up to the first whitespace, underscore or bracket of any
        /// kind; hyphens stay in it, so "A-101 Plan" gives the name A-101.
        /// </summary>
        private static string NamePattern { get; } = $@"^(?<name>([^\s_\[\]\(\)\{{\}}]+))";

        private static string DescriptionPattern { get; } = @"(?<description>.*)";

        /// <summary>
        /// A revision is the text inside round, square or curly brackets; the three alternatives
        /// share one group name, which .NET allows.
        /// </summary>
        private static string RevisionPattern { get; } = @"(?:(\((?<revision>.*)\))|(\[(?<revision>.*)\])|(\{(?<revision>.*)\}))";

        /// <summary>
        /// An optional dash or underscore between optional spaces; GetPattern replaces the
        /// placeholder with the next part.
        /// </summary>
        private static string DelimiterPattern { get; } = @"(?: *[_-]? *(?:{capture group}))";

        /// <summary>
        /// Traced on "A101 Floor plan (B)": the name is A101, and the greedy description gives back
        /// characters until (B) fits the revision, so the description is "Floor plan" after
        /// trimming and the revision is B. The alternative after the top-level bar has no ^ anchor,
        /// so "_Plan" still yields the description Plan while the name stays "_Plan".
        /// </summary>
        public static string Pattern { get; } = 
            NamePattern + 
            $@"(?: *[-_]? *(?:{DescriptionPattern}{RevisionPattern}|{DescriptionPattern}))|(?: *[-_]? *(?:{RevisionPattern}|{DescriptionPattern}))?";

        private const string NameLabel = "name";
        private const string DescriptionLabel = "description";
        private const string RevisionLabel = "revision";

        private const string CaptureGroup = "{capture group}";

        public static void Parse(string filename, out string name, out string description, out string revision) =>
            ParseInner(Pattern, filename, out name, out description, out revision);


        public static void Parse(IEnumerable<SheetFilenamePattern> order, string filename, out string name, out string description, out string revision)
        {
            var pattern = GetPattern(order);
            ParseInner(pattern, filename, out name, out description, out revision);
        }

        private static void ParseInner(string pattern, string filename, out string name, out string description, out string revision)
        {
            // If no match fills the name group, the file name without extension is returned as the
            // name, and the description and revision stay null.
            name = Path.GetFileNameWithoutExtension(filename);
            description = null;
            revision = null;

            var regex = new Regex(pattern);
            var matches = regex.Matches(name);

            // Matches can include empty ones, e.g. at the end of the string, so a group counts
            // only when it matched text; later matches overwrite earlier values.
            foreach (Match match in matches)
            {
                var groups = match.Groups;

                // Looking up a group name that the pattern lacks returns an unsuccessful group, so
                // custom orders may leave parts out.
                if (groups[NameLabel].Success && !string.IsNullOrEmpty(groups[NameLabel].Value))
                    name = groups[NameLabel].Value.Trim();

                if (groups[DescriptionLabel].Success && !string.IsNullOrEmpty(groups[DescriptionLabel].Value))
                    description = groups[DescriptionLabel].Value.Trim();

                if (groups[RevisionLabel].Success && !string.IsNullOrEmpty(groups[RevisionLabel].Value))
                    revision = groups[RevisionLabel].Value.Trim();
            }
        }

        private static string GetPattern(IEnumerable<SheetFilenamePattern> order)
        {
            // An empty order gives an empty pattern, which matches only empty text and leaves
            // every output at its default.
            var pattern = string.Empty;

            foreach (var part in order)
            {
                string partPattern = part switch
                {
                    SheetFilenamePattern.Name => NamePattern,
                    SheetFilenamePattern.Description => DescriptionPattern,
                    SheetFilenamePattern.Revision => RevisionPattern,
                    SheetFilenamePattern.Delimiter => DelimiterPattern,
                    _ => throw new ArgumentOutOfRangeException(nameof(part), part, "Unsupported pattern part"),
                };

                // Only DelimiterPattern contains the placeholder, so the pattern holds at most one
                // at a time; e.g. Name, Delimiter, Revision puts the revision inside the delimiter
                // group, while Name, Revision simply concatenates.
                if (pattern.Contains(CaptureGroup))
                    pattern = pattern.Replace(CaptureGroup, partPattern);
                else pattern += partPattern;
            }

            return pattern;
        }
    }
}
