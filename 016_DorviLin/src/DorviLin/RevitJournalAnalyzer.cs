/*
 * Estimates the licensing state of a Revit session by reading its journal log. CheckLicenseStatus
 * picks the journal under the user's local application data whose creation time is nearest the
 * given start time. It then scans that file line by line, moving a LicenseStatus forward through
 * fixed stages until it reaches Error or the file ends. Any exception is logged, and the status
 * reached so far is returned.
 */
using System;
using System.IO;
using amazon.lib;

namespace DorviLin
{
    class RevitJournalAnalyzer
    {
        /// <summary>
        /// The declared order matters because the scan compares stages with CompareTo, so values
        /// must stay listed from earliest to latest.
        /// </summary>
        internal enum LicenseStatus
        {
            Unknown,
            Initialized,
            Checking,
            Checked,
            Error
        }

        internal static LicenseStatus CheckLicenseStatus(string cadId, DateTime revitStartDate)
        {
            LicenseStatus ret = LicenseStatus.Unknown;
            try
            {
                var scanPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Autodesk\\Revit\\" + cadId + "\\Journals");
                var dir = new DirectoryInfo(scanPath);

                // Starts far above any realistic gap, so the first file always becomes the
                // candidate; the strict comparison keeps the earlier enumerated file on ties.
                var bestDiffMs = 1e+20;
                FileInfo matchedJn = null;
                // A missing Journals folder makes enumeration throw, which the catch below turns
                // into a returned Unknown.
                foreach (var file in dir.EnumerateFiles("*.txt"))
                {
                    var diff = Math.Abs((file.CreationTime - revitStartDate).TotalMilliseconds);
                    if (diff < bestDiffMs)
                    {
                        bestDiffMs = diff;
                        matchedJn = file;
                    }
                }
                if (matchedJn != null)
                {
                    Log.Write("analyse journal file '" + matchedJn.FullName + "'");
                    // FileShare.ReadWrite lets the open succeed while another process still has
                    // the journal open for writing.
                    using (FileStream fileStream = new FileStream(matchedJn.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (StreamReader streamReader = new StreamReader(fileStream))
                        {
                            string line = "";
                            while ((line = streamReader.ReadLine()) != null)
                            {
                                if (ret.CompareTo(LicenseStatus.Initialized) < 0)
                                {
                                    if (line.Contains("License initialization complete"))
                                    {
                                        ret = LicenseStatus.Initialized;
                                    }
                                }
                                // Once Checking is set, every later line takes the else branch,
                                // but the line that set it does not. "manage licensing" can also
                                // jump straight from Unknown to Checking.
                                if (ret.CompareTo(LicenseStatus.Checking) < 0)
                                {
                                    if (line.Contains("manage licensing"))
                                    {
                                        ret = LicenseStatus.Checking;
                                    }
                                }
                                else
                                {
                                    // Any line after Checking marks the check as done. Example:
                                    // the initialization line gives Initialized, "manage
                                    // licensing" gives Checking, the next line gives Checked, and
                                    // a later line with "LicenseUpd(1)" followed by "Adlsdk Error"
                                    // gives Error and stops the scan.
                                    ret = LicenseStatus.Checked;
                                    var p = line.IndexOf("LicenseUpd(1)");
                                    if (p >= 0)
                                    {
                                        // The search starts at p, so the error text only counts
                                        // when it follows the LicenseUpd(1) marker.
                                        if (line.IndexOf("Adlsdk Error", p) > 0)
                                        {
                                            ret = LicenseStatus.Error;
                                            Log.Write("license checking error: '" + line.Substring(p, line.Length - p) + "'");
                                            break;
                                        }
                                    }
                                    else if ((p = line.IndexOf("License checkout cancel by user")) > 0)
                                    {
                                        ret = LicenseStatus.Error;
                                        Log.Write("license checking error: '" + line.Substring(p, line.Length - p) + "'");
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // An Error was already logged together with its journal line, so only other
                    // outcomes are logged here.
                    if (ret != RevitJournalAnalyzer.LicenseStatus.Error)
                        Log.Write($"LicenseStatus: {ret}");
                }
                else
                {
                    // With no .txt journals the status stays Unknown.
                    Log.Write("No revit journal file found");
                }
            }
            catch (Exception z)
            {
                Log.Write($"CheckLicenseStatus: revit journal was not parsed properly: {z} ");
            }
            return ret;
        }
    }

}
