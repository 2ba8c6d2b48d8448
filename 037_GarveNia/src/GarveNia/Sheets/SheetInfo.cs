/*
 * Tracks sheets found in exported documents and decides which of them take over an existing
 * project sheet. SheetInfo holds one document's sheet and, after SetSheet, the import record and
 * its display path. SetMatched ties a SheetInfo to a MatchedSheet and also files it under that
 * match's ExistingSheet. After every sheet is registered, ResolveConflict on each ExistingSheet
 * keeps the best candidate by PriorityData. All other candidates get fresh UUIDs so they are added
 * as new sheets.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using Autodesk.Revit.DB;

using GarveNia.SheetWindow.Info;


using ralveto;

namespace GarveNia.Sheets
{
    public class SheetInfo
    {
        private readonly string _docNameCache;

        public string DocName => _docNameCache;
        public ModelPath ModelPath { get; set; }
        public ElementId ElementId { get; set; }
        public Document Document { get; set; }
        public vim.SSheetImport SheetImport { get; private set; }
        public bool HasExisting { get; private set; }
        public bool IsSheetCdeLinked { get; private set; }
        public string CyteMexPath { get; private set; }
        public string Name { get; set; }

        internal MatchedSheet Matched { get; private set; }

        internal SheetInfo(Document document)
        {
            Document = document;
            _docNameCache = CommonUtils.GetDocName(document);
            // A cloud model keeps its cloud path; a local document leaves ModelPath null.
            ModelPath = document.IsModelInCloud ? document.GetCloudModelPath() : null;
        }

        internal void SetMatched(MatchedSheet matchedSheet)
        {
            // The sheet joins the group before Matched is set. ResolveConflict later reads
            // Matched.Priority from every grouped sheet, so each one must have passed through
            // here.
            matchedSheet.AddSheet(this);
            Matched = matchedSheet;
        }

        public void SetSheet(vim.SSheetImport sheet, ralveto.Project project)
        {
            SheetImport = sheet;
            // A null sheet clears SheetImport but leaves HasExisting, IsSheetCdeLinked and
            // CyteMexPath unchanged.
            if (sheet == null)
                return;

            var existedSheet = project.GetSheet(sheet.guid);
            if (existedSheet != null)
            {
                HasExisting = true;
                IsSheetCdeLinked = existedSheet.Body.IsCDELink(ralveto.Project.ContentSubtype.SHEET3D);
                string path, name;
                name = existedSheet.GetEditableName();
                try
                {
                    // Joins the folder segments and normalises them to forward slashes; for
                    // example, ["Plans", "Level 1"] gives "Plans/Level 1". If Path.Combine throws,
                    // only the last segment is used.
                    path = Path.Combine(existedSheet.path.ToArray())
                        .Replace(Path.DirectorySeparatorChar, '/');
                }
                catch (Exception e)
                {
                    amazon.lib.Log.WriteOnce("SetSheet: error getting sheet path (" + e.Message + ")");
                    path = existedSheet.path.LastOrDefault();
                }

                // A null path or name falls back to the import's own number or name. A typical
                // result is "Plans/Level 1 - A101 Floor".
                CyteMexPath = $"{path ?? sheet.number} - {name ?? sheet.name}";
            }
            else
            {
                IsSheetCdeLinked = false;
                HasExisting = false;
                CyteMexPath = sheet.GetFolderName(project.Title) + "/" + sheet.GetName();
            }
        }

        internal static int CompareByDocName(SheetInfo a, SheetInfo b)
        {
            return string.CompareOrdinal(a._docNameCache, b._docNameCache);
        }

        internal static int CompareById(SheetInfo a, SheetInfo b)
        {
            return a.ElementId.Compare(b.ElementId);
        }

        public override string ToString()
        {
            return $"id={ElementId}, name: '{Name}'";
        }

        internal class ExistingSheet
        {
            public string UUID { get; private set; }
            public string Name { get; private set; }

            public readonly List<SheetInfo> exportSheets = new();

            public ExistingSheet(string uuid, string name)
            {
                Name = name;
                UUID = uuid;
            }

            public void ResolveConflict()
            {
                using var log = new ralveto.Utils.LogStopwatch(Name ?? "<unknown name>");
                int mainPriorityIndex = 0;
                // With zero or one candidate there is no conflict, so a single sheet keeps its
                // match.
                if (exportSheets.Count < 2)
                    return;

                var mainPriority = exportSheets[0].Matched.Priority;
                // Searches for the best priority. On a full tie IsHigherPriority returns true, so
                // the later sheet wins.
                for (var i = 1; i < exportSheets.Count; i++)
                {
                    var sheet = exportSheets[i];
                    if (sheet.Matched.Priority.IsHigherPriority(mainPriority))
                    {
                        mainPriority = sheet.Matched.Priority;
                        mainPriorityIndex = i;
                    }
                }

                var mainSheet = exportSheets[mainPriorityIndex];
                amazon.lib.Log.Write($"'{mainSheet.Name}' from '{Path.GetFileName(mainSheet.DocName)}' matched to existing");
                for (var i = 0; i < exportSheets.Count; i++)
                {
                    SheetInfo sheet = exportSheets[i];
                    if (mainPriorityIndex != i)
                    {
                        // A new UUID detaches the losing sheet from the existing one, so it is
                        // exported as a separate sheet.
                        sheet.Matched.UUID = Guid.NewGuid().ToString();
                        amazon.lib.Log.Write($"'{sheet.Name}' from '{sheet.DocName}' added as new");
                    }
                }
            }
        }

        internal struct PriorityData
        {
            #region Fields
            int matchingSheetType;
            uint DocNameHash;
            bool ExactMatch;
            #endregion
            #region Constructor
            public PriorityData(int matchingSheetType, uint docNameHash, bool exactMatch)
            {
                this.matchingSheetType = matchingSheetType;
                DocNameHash = docNameHash;
                ExactMatch = exactMatch;
            }
            #endregion
            #region Methods
            /// <summary>
            /// A lower sheet type wins first, then a lower document-name hash, then an exact match.
            /// For example, (1, 9, false) beats (2, 3, true) on type alone, and (1, 3, false) beats
            /// (1, 9, true) on hash.
            /// </summary>
            public bool IsHigherPriority(in PriorityData other)
            {
                // 1. min sheetType
                if (matchingSheetType != other.matchingSheetType)
                    return matchingSheetType < other.matchingSheetType;

                // 2. min docNameHash
                if (DocNameHash != other.DocNameHash)
                    return DocNameHash < other.DocNameHash;

                // 3. isExactMatch
                if (ExactMatch != other.ExactMatch)
                    return ExactMatch;

                // Identical data returns true, so the caller treats this value as the higher one.
                amazon.lib.Log.WarningOnce(3, "PriorityData are unexpectedly same. Possible document hash collision");
                return true;
            }
            #endregion
        }

        internal class MatchedSheet
        {
            public string UUID { get; set; }
            public PriorityData Priority { get; private set; }
            public bool HasExisting { get; private set; }
            public MatchedSheet(ExistingSheet uniqueMatched = null, bool hasExisting = false, PriorityData priority = default)
            {
                ExistingSheet = uniqueMatched;
                HasExisting = hasExisting;
                Priority = priority;
            }

            public ExistingSheet ExistingSheet { get; private set; }

            public void AddSheet(SheetInfo sheetInfo)
            {
                // Without an ExistingSheet the sheet is not grouped and takes no part in conflict
                // resolution.
                ExistingSheet?.exportSheets.Add(sheetInfo);
            }
        }
    }
}
