// Written for the build: ralveto.Utils, the shared helpers the whole suite reaches as
// ralveto.Utils.X: GlobalConfig (working folder, run mode, log flags, settings file), LogStopwatch
// (timed log scopes) and LogHelper (log file), ProxySetting. Only the members the callers use.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using amazon.lib;
using Log = ralveto.Utils.LogLines;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>A Guid as the 16 bytes stored in marker messages (Guid.ToByteArray order).</summary>
        public static byte[] toBytes(Guid guid) => guid.ToByteArray();

        /// <summary>The Guid of 16 stored bytes; Guid.Empty when the bytes are missing or not 16 long.</summary>
        public static Guid fromBytes(byte[] bytes) => bytes != null && bytes.Length == 16 ? new Guid(bytes) : Guid.Empty;

        /// <summary>Copies the rest of <paramref name="from"/> into <paramref name="to"/> through buf (bcf archives).</summary>
        public static void Copy(Stream from, Stream to, byte[] buf)
        {
            int n;
            while ((n = from.Read(buf, 0, buf.Length)) > 0)
                to.Write(buf, 0, n);
        }

        /// <summary>The image coder the application plugs in at start (047 AppEntryPointBase sets
        /// TextureOperations.ConvertToPng / CropAndResizePng), since this library holds none.</summary>
        public static Action<Stream, Stream> ConvertToPngWorker;
        public static Func<Stream, int, int, Stream> CropAndResizePngWorker;

        /// <summary>Writes the image in src into dst as PNG (bcf snapshots). Without a coder plugged in,
        /// the bytes are copied unchanged.</summary>
        public static void ConvertToPng(Stream src, Stream dst)
        {
            if (ConvertToPngWorker != null)
                ConvertToPngWorker(src, dst);
            else
                src.CopyTo(dst);
        }

        /// <summary>A width x height PNG thumbnail of the image in src, or null when no coder is
        /// plugged in or the image can't be read.</summary>
        public static Stream CropAndResizePng(Stream src, int width, int height) => CropAndResizePngWorker?.Invoke(src, width, height);

        /// <summary>Where these helpers write their log lines (the trace listeners, with an indent
        /// for nested LogStopwatch scopes).</summary>
        internal static class LogLines
        {
            public static void Write(string text) => Trace.WriteLine(text);
            public static void PushIndent() => Trace.Indent();
            public static void PopIndent() => Trace.Unindent();
            public static void Flush() => Trace.Flush();
        }

        /// <summary>Version of this build, as the cloud records it for uploads and reports.</summary>
        public static string ProductVer => typeof(Utils).Assembly.GetName().Version.ToString();

        /// <summary>UTF-8 without a byte order mark, for hashes and stored settings text.</summary>
        public static readonly System.Text.Encoding EncodingUTF8 = new System.Text.UTF8Encoding(false);

        /// <summary>Deletes the file if it is there; a file in use or a bad path is logged and left, false.</summary>
        public static bool TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                Log.Write($"TryDeleteFile '{path}': {e.Message}");
                return false;
            }
        }

        /// <summary>The version as the web services and reports show it: major.minor.build.</summary>
        /// <summary>The name with its extension replaced (no folder part is added or removed).</summary>
        public static string ChangeExtension(string fileName, string extension) => Path.ChangeExtension(fileName, extension);

        /// <summary>Replaces the characters a file name may not hold with '_' (the string is changed in place too).</summary>
        public static string GetValidFileName(ref string name)
        {
            if (name == null) return null;
            var chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (chars[i] < ' ' || "<>:\"/\\|?*".IndexOf(chars[i]) >= 0) chars[i] = '_';
            return name = new string(chars);
        }

        public static string ProductVerWeb => typeof(Utils).Assembly.GetName().Version.ToString(3);

        /// <summary>Folder the product is installed in (the one holding "Bin"); with
        /// <paramref name="ofRunningApp"/> the folder of the running program, else null when unknown.</summary>
        public static string GetInstallPath(bool ofRunningApp)
        {
            if (!ofRunningApp)
                return null;
            var dir = AppDomain.CurrentDomain.BaseDirectory?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrEmpty(dir))
                return null;
            return string.Equals(Path.GetFileName(dir), "Bin", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(dir) : dir;
        }

        /// <summary>Hardware description of this machine; the host (Win32 or Unity) sets the reader at start.</summary>
        public static Func<SystemInfo> GetHardwareInfo = () => new SystemInfo { system_memory = "0", word_length = IntPtr.Size == 8 ? "64" : "32" };

        /// <summary>Hardware description sent with statistics and crash reports.</summary>
        public class SystemInfo
        {
            public string uniqId, device_model, os, processor, system_language, system_memory,
                video_memory, video_name, video_opengl, video_resolution, word_length;
        }

        /// <summary>Total bytes of the files under <paramref name="dir"/> (relative sub folder
        /// <paramref name="subDir"/>, all levels when <paramref name="recursive"/>); files <paramref name="skip"/>
        /// names are left out, <paramref name="onFile"/> hears each counted file. 0 for a missing folder.</summary>
        public static long DirectorySize(vim.AppOp.Context context, string dir, string subDir, bool recursive, Predicate<string> skip, Action<string, long> onFile)
        {
            var path = string.IsNullOrEmpty(subDir) ? dir : Path.Combine(dir, subDir);
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                return 0;
            long size = 0;
            foreach (var file in Directory.EnumerateFiles(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                if (skip != null && skip(file))
                    continue;
                var len = new FileInfo(file).Length;
                onFile?.Invoke(file, len);
                size += len;
            }
            return size;
        }

        /// <summary>Deflates data (level -1 = default, 0 = none, 1..3 = fastest); the stream is at 0.</summary>
        public static MemoryStream Compress(byte[] data, int level = -1)
        {
            var ms = new MemoryStream();
            var cl = level == 0 ? System.IO.Compression.CompressionLevel.NoCompression
                : level > 0 && level <= 3 ? System.IO.Compression.CompressionLevel.Fastest
                : System.IO.Compression.CompressionLevel.Optimal;
            using (var z = new System.IO.Compression.DeflateStream(ms, cl, true))
                z.Write(data, 0, data.Length);
            ms.Position = 0;
            return ms;
        }

        /// <summary>Inflates what Compress made; the result stream is at 0.</summary>
        public static MemoryStream Decompress(Stream input, byte[] buffer = null)
        {
            var ms = new MemoryStream();
            using (var z = new System.IO.Compression.DeflateStream(input, System.IO.Compression.CompressionMode.Decompress, true))
            {
                var b = buffer ?? new byte[81920];
                int n;
                while ((n = z.Read(b, 0, b.Length)) > 0) ms.Write(b, 0, n);
            }
            ms.Position = 0;
            return ms;
        }

        /// <summary>Inflates the deflated <paramref name="src"/> into <paramref name="dest"/> (the download
        /// side of an upload deflated with DeflateStream); both streams stay open.</summary>
        public static void Decompress2Stream(Stream src, Stream dest)
        {
            using (var z = new System.IO.Compression.DeflateStream(src, System.IO.Compression.CompressionMode.Decompress, true))
                z.CopyTo(dest);
        }

        /// <summary>The MIME type of a file extension (with or without the dot) for uploads;
        /// application/octet-stream when unknown.</summary>
        public static string MimeTypeFromExtension(string ext)
        {
            switch ((ext ?? "").TrimStart('.').ToLowerInvariant())
            {
                case "jpg": case "jpeg": return "image/jpeg";
                case "png": return "image/png";
                case "gif": return "image/gif";
                case "bmp": return "image/bmp";
                case "webp": return "image/webp";
                case "pdf": return "application/pdf";
                case "txt": return "text/plain";
                case "csv": return "text/csv";
                case "json": return "application/json";
                default: return "application/octet-stream";
            }
        }

        /// <summary>Runs a file operation, trying again a few times while the file is locked by
        /// another process; the last failure is thrown (logged with name).</summary>
        public static void TryIO(Action action, string name)
        {
            for (int attempt = 1; ; attempt++)
            {
                try { action(); return; }
                catch (IOException e) when (attempt < 3 && !IsDiskFull(e) && !(e is FileNotFoundException) && !(e is DirectoryNotFoundException))
                {
                    Log.Write(name + ": " + e.Message + ", retry " + attempt);
                    System.Threading.Thread.Sleep(100 * attempt);
                }
            }
        }

        /// <summary>TryIO that answers instead of throwing: after the retries a failure is a ResultInfo
        /// (DiskFull or IOError, with the exception), logged unless <paramref name="silent"/>.</summary>
        public static ResultInfo TryIO(Action action, string name, bool silent)
        {
            try
            {
                TryIO(action, name);
                return ResultInfo.Ok;
            }
            catch (Exception e)
            {
                if (!silent) Log.Write(name + ": " + e.Message);
                return new ResultInfo(IsDiskFull(e) ? Result.DiskFull : Result.IOError, name + ": " + e.Message, e);
            }
        }

        /// <summary>Moves a file, making the target folder; with <paramref name="overwrite"/> an existing
        /// target is replaced. Paths are logged relative to <paramref name="rootFolder"/>. A failure is
        /// logged and answers false.</summary>
        public static bool TryMove(string from, string to, bool overwrite, string rootFolder)
        {
            string rel(string path) => !string.IsNullOrEmpty(rootFolder) && path.StartsWith(rootFolder, StringComparison.OrdinalIgnoreCase) ? path.Substring(rootFolder.Length) : path;
            try
            {
                EnsureDirectory(to);
                if (overwrite && File.Exists(to))
                    File.Delete(to);
                File.Move(from, to);
                return true;
            }
            catch (Exception e)
            {
                Log.Write($"TryMove '{rel(from)}' -> '{rel(to)}': {e.Message}");
                return false;
            }
        }
        public static bool TryMove(string from, string to, string rootFolder) => TryMove(from, to, false, rootFolder);

        /// <summary>Product settings key under HKCU/HKLM; a sub key (e.g. "Scheduler") goes below it.</summary>
        const string RegRoot = "Software\\Evvirel SA\\Beldelin";

        /// <summary>A DWORD value of the product settings (HKCU first, then HKLM); <paramref name="defaultValue"/>
        /// when neither holds it as a number.</summary>
        public static int? RegGetDword(string subKey, string name, int? defaultValue = null)
        {
            var path = string.IsNullOrEmpty(subKey) ? RegRoot : RegRoot + "\\" + subKey;
            foreach (var root in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            {
                try
                {
                    using (var key = root.OpenSubKey(path))
                    {
                        var v = key?.GetValue(name);
                        if (v is int i) return i;
                        if (v is string str && int.TryParse(str, out i)) return i;
                    }
                }
                catch (Exception e)
                {
                    Log.Write($"RegGetDword '{path}\\{name}': {e.Message}");
                }
            }
            return defaultValue;
        }

        /// <summary>Writes a DWORD value of the product settings under HKCU (the scheduler GUI's (034) limits);
        /// false, logged, when the key cannot be written.</summary>
        public static bool RegSetDword(string subKey, string name, int value)
        {
            var path = string.IsNullOrEmpty(subKey) ? RegRoot : RegRoot + "\\" + subKey;
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path))
                    key.SetValue(name, value, Microsoft.Win32.RegistryValueKind.DWord);
                return true;
            }
            catch (Exception e)
            {
                Log.Write($"RegSetDword '{path}\\{name}': {e.Message}");
                return false;
            }
        }

        /// <summary>Where the command line app (026) is installed, which the task editor (034) shows in its
        /// command line hint: its "Location" under the CADs branches as for a CAD; null when not installed.</summary>
        public static string RegGetConsoleLocation() => RegGetCadLocation(vim.HostApp.Id.Console.ToString());

        /// <summary>Where the CAD (or importer) with this id is installed: the "Location" value of its key
        /// under the CADs branches, HKCU before HKLM; null when no branch has it.</summary>
        public static string RegGetCadLocation(string cadId)
        {
            if (string.IsNullOrEmpty(cadId))
                return null;
            var branches = new[] { "Software\\Daltalia\\Beldelin\\CADs", RegRoot + "\\CADs" };
            foreach (var hKey in new[] { HKEY_CURRENT_USER, HKEY_LOCAL_MACHINE })
                foreach (var branch in branches)
                {
                    var location = RegGetString(hKey, branch + "\\" + cadId, "Location");
                    if (!string.IsNullOrEmpty(location))
                        return location;
                }
            return null;
        }

        /// <summary>Separates a parameter's group from its name in sheet description keys: "group" + GROUP_DELIMETER + "name".</summary>
        public const string GROUP_DELIMETER = "::";

        /// <summary>Project location (SProjectLocation: east-west, north-south, elevation offsets and the angle
        /// about Z, radians) applied to a point: to world rotates by the angle, then adds the offsets.
        /// A null location leaves the point as it is.</summary>
        public static void ConvertLocationToWorld(vim.SProjectLocation loc, ref vim.Vector3d pos)
        {
            if (loc == null) return;
            double cos = Math.Cos(loc.Angle), sin = Math.Sin(loc.Angle);
            pos = new vim.Vector3d(pos.x * cos - pos.y * sin + loc.EastWest, pos.x * sin + pos.y * cos + loc.NorthSouth, pos.z + loc.Elevation);
        }

        /// <summary>The inverse of ConvertLocationToWorld: removes the offsets, then rotates back by the angle.</summary>
        public static void ConvertLocationFromWorld(vim.SProjectLocation loc, ref vim.Vector3d pos)
        {
            if (loc == null) return;
            double cos = Math.Cos(loc.Angle), sin = Math.Sin(loc.Angle);
            double x = pos.x - loc.EastWest, y = pos.y - loc.NorthSouth;
            pos = new vim.Vector3d(x * cos + y * sin, -x * sin + y * cos, pos.z - loc.Elevation);
        }

        /// <summary>A direction through the location's rotation only: to world (or back, with
        /// <paramref name="fromWorld"/>); offsets do not apply to directions.</summary>
        public static vim.Vector3d ConvertDirectionToWorld(vim.SProjectLocation loc, vim.Vector3d dir, bool fromWorld)
        {
            if (loc == null) return dir;
            double a = fromWorld ? -loc.Angle : loc.Angle;
            double cos = Math.Cos(a), sin = Math.Sin(a);
            return new vim.Vector3d(dir.x * cos - dir.y * sin, dir.x * sin + dir.y * cos, dir.z);
        }

        /// <summary>Point cloud files the exporters read (ReCap .rcp/.rcs, .pts, .las, RIEGL .rdbx).</summary>
        public static class PointCloud
        {
            static readonly string[] Exts = { ".rcp", ".rcs", ".pts", ".las", ".rdbx" };

            /// <summary>The file name or extension (".rcp") is of a point cloud type.</summary>
            public static bool IsPointCloudExt(string fileNameOrExt)
            {
                if (string.IsNullOrEmpty(fileNameOrExt)) return false;
                var ext = Path.GetExtension(fileNameOrExt);
                return Array.Exists(Exts, e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>The point cloud reader for an extension (".rcp"), numbered as MeshDesc.PointCloudSource:
            /// 0 ReCap (.rcp/.rcs), 1 FARO (.fls/.lsproj), 2 LAS (.las/.laz); -1 for anything else.</summary>
            public static int GetType(string ext)
            {
                switch ((ext ?? "").ToLowerInvariant())
                {
                    case ".rcp": case ".rcs": return 0;
                    case ".fls": case ".lsproj": return 1;
                    case ".las": case ".laz": return 2;
                    default: return -1;
                }
            }

            /// <summary>The name of a point cloud reader type (GetType's numbers) for the transform window's localized
            /// "TransformWindow.PointCloudType.{key}"; "Unknown" for anything else.</summary>
            public static string GetKey(int type)
            {
                switch (type)
                {
                    case 0: return "Recap";
                    case 1: return "Faro";
                    case 2: return "Las";
                    default: return "Unknown";
                }
            }

            /// <summary>The point cloud extensions as a list for the log (048 with no file argument).</summary>
            public static string GetTypes() => string.Join(", ", Exts);

            /// <summary>The point cloud extensions as a file dialog pattern ("*.rcp;*.rcs;..."), as the viewer's import dialog joins it.</summary>
            public static string GetFilterString() => string.Join(";", Array.ConvertAll(Exts, e => "*" + e));
        }

        /// <summary>Makes the folder that the file path goes into.</summary>
        public static void EnsureDirectory(string filePath)
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }

        /// <summary>The viewer's cache folder (AppEntryPointBase sets it); temporary files go there once it is set.</summary>
        public static string temporaryCachePath;
        public static string GetTempFileName() => string.IsNullOrEmpty(temporaryCachePath) ? Path.GetTempFileName() : Path.Combine(temporaryCachePath, Path.GetRandomFileName());
        public static bool IsFilePresent(string path) => !string.IsNullOrEmpty(path) && File.Exists(path);

        /// <summary>The exception says the disk is full (ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL).</summary>
        public static bool IsDiskFull(Exception e)
        {
            for (; e != null; e = e.InnerException)
            {
                int code = e.HResult & 0xFFFF;
                if (e is IOException && (code == 0x70 || code == 0x27)) return true;
            }
            return false;
        }

        /// <summary>Forward slashes only, as paths are stored in the project.</summary>
        public static string PathNormalise(string path) => path?.Replace('\\', '/');

        /// <summary>fullPath relative to basePath; fullPath itself when it can't be made relative.</summary>
        public static string SafeMakeRelativePath(string basePath, string fullPath)
        {
            try
            {
                if (string.IsNullOrEmpty(basePath) || string.IsNullOrEmpty(fullPath)) return fullPath;
                var b = Path.GetFullPath(basePath);
                if (!b.EndsWith(Path.DirectorySeparatorChar.ToString()) && !b.EndsWith("/")) b += Path.DirectorySeparatorChar;
                var rel = new Uri(b).MakeRelativeUri(new Uri(Path.GetFullPath(fullPath)));
                return Uri.UnescapeDataString(rel.ToString()).Replace('/', Path.DirectorySeparatorChar);
            }
            catch (Exception e) when (e is ArgumentException || e is UriFormatException || e is NotSupportedException || e is PathTooLongException)
            {
                return fullPath;
            }
        }

        /// <summary>Name as a zip entry takes it: forward slashes, no leading slash, characters a file
        /// name can't hold replaced by '_'.</summary>
        public static string CleanName4ZipEntry(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            var bad = Path.GetInvalidFileNameChars();
            var chars = name.Replace('\\', '/').TrimStart('/').ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (chars[i] != '/' && Array.IndexOf(bad, chars[i]) >= 0) chars[i] = '_';
            return new string(chars);
        }

        /// <summary>Copies the folder sourceDir with all its sub folders into destDir (made when missing);
        /// existing files are replaced when overwrite. A failure is logged and returned as its result.</summary>
        public static ResultInfo DirectoryCopy(string sourceDir, string destDir, bool overwrite = true)
        {
            try
            {
                if (!Directory.Exists(sourceDir))
                    return new ResultInfo(Result.WrongParameters, "directory not found: " + sourceDir, null);
                Directory.CreateDirectory(destDir);
                foreach (var file in Directory.GetFiles(sourceDir))
                    File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), overwrite);
                foreach (var dir in Directory.GetDirectories(sourceDir))
                {
                    var res = DirectoryCopy(dir, Path.Combine(destDir, Path.GetFileName(dir)), overwrite);
                    if (!res.IsOk) return res;
                }
                return ResultInfo.Ok;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Write($"DirectoryCopy '{sourceDir}' -> '{destDir}': {e.Message}");
                return parseException(e);
            }
        }

        /// <summary>DirectoryCopy as used by the project exports (RevisionControl.CreateExportAndTicket ExportToEXE, RevisionControl.RolesPresetsTeamDuplicate):
        /// files and folders whose extension is in excludeExt (e.g. ".clashes", ".markers") and files whose name is
        /// in excludeFiles are left out; ctx cancels between files (UserCancel). pr gets no per-file steps.</summary>
        public static ResultInfo DirectoryCopy(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, string sourceDir, string destDir,
            bool overwrite, System.Collections.Generic.ICollection<string> excludeExt, System.Collections.Generic.ICollection<string> excludeFiles)
        {
            try
            {
                if (!Directory.Exists(sourceDir))
                    return new ResultInfo(Result.WrongParameters, "directory not found: " + sourceDir, null);
                Directory.CreateDirectory(destDir);
                foreach (var file in Directory.GetFiles(sourceDir))
                {
                    if (ctx.CancellationToken.IsCancellationRequested)
                        return new ResultInfo(Result.UserCancel);
                    var name = Path.GetFileName(file);
                    if ((excludeExt != null && excludeExt.Contains(Path.GetExtension(name))) || (excludeFiles != null && excludeFiles.Contains(name)))
                        continue;
                    File.Copy(file, Path.Combine(destDir, name), overwrite);
                }
                foreach (var dir in Directory.GetDirectories(sourceDir))
                {
                    var name = Path.GetFileName(dir);
                    if (excludeExt != null && excludeExt.Contains(Path.GetExtension(name)))
                        continue;
                    var res = DirectoryCopy(ctx, pr, dir, Path.Combine(destDir, name), overwrite, excludeExt, excludeFiles);
                    if (!res.IsOk) return res;
                }
                return ResultInfo.Ok;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Write($"DirectoryCopy '{sourceDir}' -> '{destDir}': {e.Message}");
                return parseException(e);
            }
        }

        /// <summary>Same bytes (two nulls are equal).</summary>
        public static bool IsEquals(byte[] a, byte[] b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>Seconds the server clock is ahead of this machine's (set from MsgClockOffset).</summary>
        public static double LocalClockOffset { get; set; }
        /// <summary>UTC now corrected by LocalClockOffset, so times stamped here agree with the server's.</summary>
        public static DateTime NowWithLocalClockOffset => DateTime.UtcNow.AddSeconds(LocalClockOffset);

        /// <summary>Now as text in the given format; the invariant form if the format is bad.</summary>
        public static string TryGetDate(string format)
        {
            var now = DateTime.Now;
            try { return now.ToString(format, System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { return now.ToString("o", System.Globalization.CultureInfo.InvariantCulture); }
        }

        /// <summary>Opens a file or URL with the program the system has for it.</summary>
        public static void ShellExecute(string fileOrUrl)
        {
            if (string.IsNullOrEmpty(fileOrUrl)) return;
            try { Process.Start(new ProcessStartInfo(fileOrUrl) { UseShellExecute = true }); }
            catch (Exception e) { Log.Write("ShellExecute '" + fileOrUrl + "': " + e.Message); }
        }

        /// <summary>The result a caught exception stands for (cancel, disk, access, memory, else unexpected).</summary>
        public static ResultInfo parseException(Exception e, string text = null)
        {
            if (e is AggregateException ae && ae.InnerExceptions.Count == 1) e = ae.InnerException;
            Result r;
            if (e is OperationCanceledException) r = Result.UserCancel;
            else if (e is UnauthorizedAccessException) r = Result.AccessDenied;
            else if (e is OutOfMemoryException) r = Result.OutOfMemory;
            else if (e is IOException io && (io.HResult & 0xFFFF) == 0x70) r = Result.DiskFull;
            else if (e is IOException) r = Result.IOError;
            else if (e is ArgumentException) r = Result.WrongParameters;
            else r = Result.UnexpectedError;
            return new ResultInfo(r, text ?? e?.Message, e);
        }

        /// <summary>How many feet one unit is (1 for Feet, 3.28084 for Meters).</summary>
        public static double GetToFeetUnitsScale(vim.Units units)
        {
            switch (units)
            {
                case vim.Units.Inches: return 1.0 / 12.0;
                case vim.Units.Feet: return 1.0;
                case vim.Units.Millimeters: return 1.0 / 304.8;
                case vim.Units.Meters: return 1.0 / 0.3048;
                case vim.Units.Centimeters: return 1.0 / 30.48;
                case vim.Units.Kilometers: return 1000.0 / 0.3048;
                case vim.Units.Yards: return 3.0;
                case vim.Units.Miles: return 5280.0;
                case vim.Units.Micrometers: return 1.0 / 304800.0;
                case vim.Units.Mils: return 1.0 / 12000.0;
                case vim.Units.Microinches: return 1.0 / 12000000.0;
                default: return 1.0;
            }
        }

        /// <summary>Proxy the web clients go through when IsOn.</summary>
        public struct ProxySetting
        {
            public bool IsOn { get; set; }
            public string host { get; set; }
            public int port { get; set; }
            public bool BypassOnLocal { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
            /// <summary>When the setting was last saved (the viewer keeps it with the setting in its prefs).</summary>
            public DateTime updated { get; set; }
            public bool IsValid => !IsOn || (!string.IsNullOrEmpty(host) && port > 0 && port < 65536);
        }

        public static partial class GlobalConfig
        {
            public enum Mode { Prod = 0, Production = Prod, release = Prod, Stage = 1, Sandbox = 2, store = 3 }

            [Flags]
            public enum LogFlag : ulong
            {
                None = 0,
                Normal = 1L << 0, Debug = 1L << 1, DEBUG_INFO = 1L << 2, INFO_VERBOSE = 1L << 3, Message = 1L << 4,
                Api = 1L << 5, CDE = 1L << 6, LF_CDE_Debug = 1L << 7, SharePoint = 1L << 8, SharepointUpload = 1L << 9,
                Content = 1L << 10, REMOTE = 1L << 11, Received_messages = 1L << 12, RouterMessages = 1L << 13,
                DbgNoRpc = 1L << 14, NoRpc = 1L << 15, NoProps = 1L << 16, Geom = 1L << 17, Memory = 1L << 18,
                PROGRESS = 1L << 19, Statistics = 1L << 20, OneTimeMessages = 1L << 21, LogFlags = 1L << 22,
                LogMarkers = 1L << 23, LogTestBeforeExport = 1L << 24, CLASHES = 1L << 25, ClashesDevelopment = 1L << 26,
                ClashesStopwatches_SampleMode = 1L << 27, ClashingDebug_1 = 1L << 28, ClashingDebug_2 = 1L << 29,
                Collisions = 1L << 30, CD_PERFORMANCE_DATA = 1L << 31, SHEET_MATCHING = 1L << 32, SHEET_MATCH_MODE_OLD = 1L << 33,
                DisableSplitNWDToScenes = 1L << 34, ImportFBX_SkipMMAP = 1L << 35, UsePureDisplayNames = 1L << 36,
                inf1 = 1L << 37, rvtSimple = 1L << 38,
            }

            /// <summary>Settings read from the config file; defaults when there is none.</summary>
            public class ConfigFile
            {
                /// <summary>The settings with every value at its default (020 GlobalSettingsHelper compares against it).</summary>
                public static ConfigFile CreateDefault() => new ConfigFile();
                /// <summary>0: a ReCap cloud stores only its first 64,000-point part (048); else all parts.</summary>
                public int loadRecapToVimexp { get; set; }
                [Flags]
                public enum ClashDetectFlags
                {
                    None = 0,
                    AABBComparison = 1,
                    DisableProjectOffset = 2,
                    DontUpdateIssueLocalCommentedUpdated = 4,
                    TurnOffCommit = 8,
                    UseGeometryCountOld = 16,
                }
                /// <summary>Scene faults an import may go on past.</summary>
                [Flags]
                public enum IgnoreErrors
                {
                    None = 0,
                    InvalidSceneDbc = 1,
                    IGNORE_INVALID_BB = 2,
                }
                public IgnoreErrors IgnoreErrorsFlags { get; set; }
                public ClashDetectFlags CD_Flags { get; set; }
                /// <summary>Vertex limit of a point cloud node in the viewer's narrow phase (its modulus); negative: no multithreaded point cloud test.</summary>
                public int CD_MaxPCNodeVerts { get; set; }
                // The viewer's clash run (047 SceneBuilder), written from its reads: point cloud contacts collected per pair
                // (0: only the first object is tested), sub-clashes per cloud (0 or less: no limit), skipped nodes counted as one contact.
                public int CD_MaxCollectCloudContacts { get; set; }
                public int CD_MaxPointCloudSubClashes { get; set; }
                public bool CD_ContinueWithSkippedNodes { get; set; }
                /// <summary>Half range of the random z-bias the viewer gives a document's materials; 0: none (047 SceneBuilderMaterialMem).</summary>
                public float ZBiasRange { get; set; }
                /// <summary>Units can be changed in the transform window whatever the model's source (044 TransformData).</summary>
                public bool ForceShowUnits { get; set; }
                public int UpdatePagesTaskLimit { get; set; } = 4;
                /// <summary>Transparency of room and space bodies (0 opaque .. 1 clear), read by the exporters and the IFC import.</summary>
                public float RevitRoomTransparency { get; set; } = 0.7f;
                public string ProcoreApiVer { get; set; } // Procore API path prefix; none: Procore uses "rest/v1.0"
                public int LogWebResponseSize { get; set; } = 4096;
                // Read by vimexp and the exporters.
                /// <summary>Bits of the exporters' log switches (vimexp.ElementInfo.Flags; 256 logs a project's close).</summary>
                public int RevitLogFlags { get; set; }
                /// <summary>Faces one exported mesh holds at most; bigger meshes are split (vim.Vimexp2.MeshData.SplitMesh).</summary>
                public int MaxMeshFaces { get; set; } = 1000000;
                /// <summary>When set, vimexp.EntityStorage checks that no two entities share an Evvirel id.</summary>
                public bool CheckUniqueEvvirelId { get; set; }
                [Flags]
                public enum ExportSettingsEnum
                {
                    None = 0,
                    /// <summary>Meshes far from the origin are re-centred before their points are stored (vMesh).</summary>
                    ImproveFarMesh = 1,
                }
                public ExportSettingsEnum ExportSettingsFlags { get; set; }
                /// <summary>Revit parameter spec ids (UT_...) read as numbers, by kind (GarveNia.DefinitionUnitTypes).</summary>
                public class DefinitionUnitTypes
                {
                    public string[] DoubleLength { get; set; }
                    public string[] DoubleArea { get; set; }
                    public string[] DoubleVolume { get; set; }
                    public string[] DoubleAngle { get; set; }
                    public string[] Number { get; set; }
                }
                /// <summary>Spec ids added to the plug-in's defaults, and spec ids taken out of them.</summary>
                public DefinitionUnitTypes RevitDefinitionUnitTypes { get; set; }
                public DefinitionUnitTypes RevitIgnoreDefinitionUnitTypes { get; set; }
                /// <summary>How the Navisworks plug-in (024) takes the coordinate system from a model.</summary>
                [Flags]
                public enum NavisCSModeFlags
                {
                    None = 0,
                    ExtractRommonForIdenticalRootItem = 1,
                    SkipFrontVectorIfAxisVector = 2,
                    ExtractRotationFromFrontVector = 4,
                }
                public NavisCSModeFlags NavisCSMode { get; set; }
                // The Revit plug-in's (037/045) switches.
                /// <summary>GarveNia.TreeFlags of the exported tree; null: the plug-in's default.</summary>
                public int? RevitTreeFlags { get; set; }
                /// <summary>Geometry instances (family symbols) are processed once and shared.</summary>
                public bool ProcessGeomInst { get; set; } = true;
                /// <summary>Debug: only elements whose name or category contains this text are exported.</summary>
                public string RevitObjectsFilter { get; set; }
                /// <summary>Parameter groups are stored under Revit's localised names (else the invariant ones).</summary>
                public bool RevitStoreLocalizedPropGroups { get; set; }
                /// <summary>Cylindrical faces with a larger radius (feet) are exported as triangles.</summary>
                public double RevitMaxCylinderRadius { get; set; } = 1000;
                public bool RevitCustomSheetBatch { get; set; }
                /// <summary>Digits kept after the point when sheet number parameters are written.</summary>
                public int RevitSheetNumDoubleDigits { get; set; } = 2;
                public float RevitAreaTransparency { get; set; } = 0.5f;
                /// <summary>Sheet parameter kinds written besides the text ones.</summary>
                [Flags]
                public enum AdditionalSheetParameterTypes { None = 0, Number = 1, Integer = 2 }
                public AdditionalSheetParameterTypes RevitAdditionalSheetParameterTypes { get; set; }
            }

            public static ConfigFile SettingsInstance { get; set; } = new ConfigFile();

            /// <summary>An exporter's settings: the JSON object in fileName (working folder) sets the
            /// properties it names on settings (private setters too); then check runs on them. With no
            /// file, or one that can't be read, the defaults are returned.</summary>
            public static T LoadSettings<T>(string fileName, T defaults, T settings, Action<T> check) where T : class
            {
                var path = Path.Combine(WorkingFolder, fileName);
                if (!File.Exists(path)) return defaults;
                try
                {
                    var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
                    foreach (var p in json.Properties())
                    {
                        var prop = typeof(T).GetProperty(p.Name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                        if (prop == null || prop.SetMethod == null) continue;
                        prop.SetValue(settings, p.Value.ToObject(prop.PropertyType));
                    }
                    check?.Invoke(settings);
                    return settings;
                }
                catch (Exception ex) when (ex is IOException || ex is Newtonsoft.Json.JsonException || ex is ArgumentException || ex is FormatException)
                {
                    Log.Write($"settings '{path}' not read: {ex.Message}");
                    return defaults;
                }
            }

            public static LogFlag LogFlags { get; set; }
            public static bool HasLogFlags(LogFlag flags) => (LogFlags & flags) != 0;
            public static void ResetLogFlags() => LogFlags = LogFlag.None;
            /// <summary>Verbosity of the viewer's clash run log (1: set sizes, 2: selection counts too); written from its reads.</summary>
            public static int logClashTest { get; set; }
            /// <summary>A crash report's text (042's App): the report followed by the settings it ran with (deployment mode, log flags).</summary>
            public static string Response(string report) => $"{report}{Environment.NewLine}settings mode: {SettingsMode}, log flags: {LogFlags}";

            static string workingFolder;
            static string windowsWorkingFolder;

            /// <summary>Folder holding local projects and caches. Settable (tests, viewer cache path);
            /// defaults to VIM_WORKING_FOLDER or LocalApplicationData/vim.</summary>
            public static string WorkingFolder
            {
                get => workingFolder ?? (workingFolder = WindowsWorkingFolder());
                set => workingFolder = value;
            }
            public static string GetWorkingFolder()
            {
                var f = WorkingFolder;
                Directory.CreateDirectory(f);
                return f;
            }
            public static string WindowsWorkingFolder()
            {
                if (windowsWorkingFolder != null) return windowsWorkingFolder;
                var env = Environment.GetEnvironmentVariable("VIM_WORKING_FOLDER");
                if (!string.IsNullOrEmpty(env)) return env;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "vim");
            }
            public static void SetWindowsWorkingFolder(string folder)
            {
                windowsWorkingFolder = folder;
                workingFolder = folder;
            }
            public static string WorkingFolderDBPath => Path.Combine(WorkingFolder, "projects.db");
            public static string ExporterFile => Path.Combine(WorkingFolder, "exporter.json");

            static string deviceId;
            /// <summary>Id of this machine, kept in the working folder once made.</summary>
            public static string DeviceId
            {
                get
                {
                    if (deviceId != null) return deviceId;
                    try
                    {
                        var fn = Path.Combine(GetWorkingFolder(), ".device_id");
                        if (File.Exists(fn)) deviceId = File.ReadAllText(fn).Trim();
                        if (string.IsNullOrEmpty(deviceId))
                        {
                            deviceId = Guid.NewGuid().ToString("N");
                            File.WriteAllText(fn, deviceId);
                        }
                    }
                    catch (IOException) { deviceId = Guid.NewGuid().ToString("N"); }
                    catch (UnauthorizedAccessException) { deviceId = Guid.NewGuid().ToString("N"); }
                    return deviceId;
                }
            }

            /// <summary>The cloud deployment the program talks to; Prod unless the environment names another
            /// (VIM_SETTINGS_MODE, e.g. Stage: the api's protocol then comes from the region, as a test deployment's).</summary>
            public static Mode SettingsMode { get; set; } =
                Enum.TryParse(Environment.GetEnvironmentVariable("VIM_SETTINGS_MODE"), true, out Mode mode) ? mode : Mode.Prod;
            public static Mode GetSettingsMode() => SettingsMode;

            public static bool IsDoNotDisturbMode { get; set; }
            public static bool IsBinaryConsolidated { get; set; }
            public static bool ShowWarningInBrowser { get; set; }
            public static bool EnableAWSSDK() => false;

            public static int GetConnectionLimit() => Math.Max(2, Environment.ProcessorCount * 2);
            public static int GetNumAttemps(int defaultValue) => defaultValue;
            public static int GetNumUploadAttemps() => 3;
            public static int GetMaxUploadTasks() => 4;

            // Tuning switches of the exporters, clash detection and scheduler; the defaults the
            // callers pass (or the program's usual ones) while no settings file overrides them.
            public static bool GetForceRevitReloadAfterSheetBatch(bool defaultValue) => defaultValue;
            public static int GetNavisMaxHierarchyDepth(int defaultValue) => defaultValue;
            public static int GetNumSheetsPerExport(int defaultValue) => defaultValue;
            public static int GetTimeoutLoadingService(int defaultTimeoutSec) => defaultTimeoutSec;
            static float restoreClashEntityAccuracy = 0.001f;
            public static void InitRestoreClashEntityAccuracy() => restoreClashEntityAccuracy = 0.001f;
            public static float GetRestoreClashEntityAccuracy() => restoreClashEntityAccuracy;
            public static bool IgnoreSceneError(ConfigFile.IgnoreErrors error) => (SettingsInstance.IgnoreErrorsFlags & error) != 0;
            public static bool IsRestoreClashEntity() => true;
            public static bool IsRestoreClashModel() => false;
            public static TimeSpan GetSchedulerLimitEnqueuedTime() => TimeSpan.FromHours(24);
            public static TimeSpan GetSchedulerLimitRunTime() => TimeSpan.FromHours(12);
            public static bool IsEnableLocalDriveAsSharedLocation() => false;
            public static bool IsKeepBranchOnFail() => false;
            public static bool IsRevitCheckInstances() => false;
            public static bool SkipEmptyObjects() => false;
            public static bool LongPathsEnabled() => false;
            public static int MaxConcurrency() => Environment.ProcessorCount;

            static ProxySetting proxySetting;
            public static ProxySetting GetProxySettings() => proxySetting;
            public static void SaveProxySettings(ProxySetting setting) => proxySetting = setting;

            /// <summary>WAL journal for the local SQLite files opened by several processes.</summary>
            public static void SQLite3SetJournalMode(SQLite.SQLiteConnection dbc)
            {
                if (dbc == null) return;
                dbc.ExecuteScalar<string>("PRAGMA journal_mode=WAL");
            }
        }

        /// <summary>
        /// Timed scope: logs the name when made and the elapsed time when disposed (skipped when
        /// shorter than min_total_time_ms_to_log); onDispose runs at the end.
        /// </summary>
        public class LogStopwatch : Stopwatch, IDisposable
        {
            readonly string name;
            readonly Action onDispose;
            readonly bool skipLogName;
            readonly bool logInChildGroup;
            readonly int minTotalTimeMsToLog;
            readonly bool disabled;
            bool disposed;
            /// <summary>Extra text logged after the elapsed time when the scope ends.</summary>
            public string ExtInfo { get; set; }
            /// <summary>Set when the timed scope ended by an exception; the end line then says so.</summary>
            public bool ExceptionWasThrown { get; set; }

            /// <summary>Times the calling method (037 CommonUtils).</summary>
            public LogStopwatch() : this(new StackFrame(1).GetMethod()?.Name ?? nameof(LogStopwatch)) { }
            /// <summary>037's form: show asks for the line even when the scope is short (every scope is logged here).</summary>
            public LogStopwatch(string name, bool show) : this(name) { }

            public LogStopwatch(string name, Action onDispose = null, bool skip_log_name_and_parent_group_name = false,
                bool log_in_child_group = false, int min_total_time_ms_to_log = 0, bool disabled = false)
            {
                this.name = name;
                this.onDispose = onDispose;
                skipLogName = skip_log_name_and_parent_group_name;
                logInChildGroup = log_in_child_group;
                minTotalTimeMsToLog = min_total_time_ms_to_log;
                this.disabled = disabled;
                if (!disabled && !skipLogName) Log.Write("> " + name);
                if (!disabled && logInChildGroup) Log.PushIndent();
                Start();
            }


            public static LogStopwatch New(string name, Action onDispose = null, bool skip_log_name_and_parent_group_name = false,
                bool log_in_child_group = false, int min_total_time_ms_to_log = 0, bool disabled = false)
                => new LogStopwatch(name, onDispose, skip_log_name_and_parent_group_name, log_in_child_group, min_total_time_ms_to_log, disabled);
            /// <summary>forceInitialMsg: the "> name" line is written when the watch starts (024).</summary>
            public static LogStopwatch New(string name, bool forceInitialMsg)
                => new LogStopwatch(name, null, !forceInitialMsg, false, 0, false);
            /// <summary>log: whether the scope is logged at all (the viewer's LoadedProject).</summary>
            public static LogStopwatch New(string name, bool log, Action onDispose = null)
                => new LogStopwatch(name, onDispose, disabled: !log);

            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                Stop();
                if (!disabled)
                {
                    if (logInChildGroup) Log.PopIndent();
                    if (ElapsedMilliseconds >= minTotalTimeMsToLog)
                        Log.Write("< " + name + ": " + ElapsedMilliseconds + " ms" + (ExceptionWasThrown ? " (exception)" : "") + (string.IsNullOrEmpty(ExtInfo) ? "" : " " + ExtInfo));
                }
                onDispose?.Invoke();
            }
        }

        /// <summary>The log file the program writes (amazon.lib.Log holds the lines).</summary>
        public static class LogHelper
        {
            public static string LogFilePath { get; private set; }

            public static void InitializeLog(string path)
            {
                LogFilePath = path;
                if (!string.IsNullOrEmpty(path)) Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            }
            /// <summary>The programs' form: the log of <paramref name="key"/> goes to logFilePath, else to
            /// logsFolder (else the executable's folder, else the working folder) named by filenameFormat
            /// ({0} key, {1} process id; "{0}.log" when none).</summary>
            public static void InitializeLog(string key, string logFilePath = null, System.Diagnostics.TraceListener logTraceListener = null,
                string exePath = null, string logsFolder = null, string filenameFormat = null)
            {
                if (string.IsNullOrEmpty(logFilePath))
                {
                    var folder = logsFolder ?? (string.IsNullOrEmpty(exePath) ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(exePath));
                    logFilePath = Path.Combine(folder, string.Format(filenameFormat ?? "{0}.log", key, System.Diagnostics.Process.GetCurrentProcess().Id));
                }
                InitializeLog(logFilePath);
                if (logTraceListener != null) System.Diagnostics.Trace.Listeners.Add(logTraceListener);
            }
            public static void CloseLog()
            {
                Log.Flush();
                LogFilePath = null;
            }
            /// <summary>Fills the answer to a log request with this process's log text.</summary>
            public static void RequestLogFiles(Action<System.Collections.Generic.List<string>> answer)
            {
                Log.Flush();
                var files = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrEmpty(LogFilePath) && File.Exists(LogFilePath))
                    files.Add(LogFilePath);
                answer?.Invoke(files);
            }

            /// <summary>An extra log file (e.g. the night export's) that receives every log line while attached.</summary>
            public sealed class LogStreamInfo
            {
                public string Name { get; }
                public string FilePath { get; }
                internal StreamWriter Writer;
                internal amazon.lib.Log.WriteLogEventHandler Handler;
                internal LogStreamInfo(string name, string filePath) { Name = name; FilePath = filePath; }
            }

            /// <summary>Starts copying the log into "name.log" next to the main log (temp folder when there is none).</summary>
            public static LogStreamInfo AttachLog(string name)
            {
                var dir = string.IsNullOrEmpty(LogFilePath) ? Path.GetTempPath() : Path.GetDirectoryName(Path.GetFullPath(LogFilePath));
                var info = new LogStreamInfo(name, Path.Combine(dir, name + ".log"));
                try
                {
                    Directory.CreateDirectory(dir);
                    var writer = new StreamWriter(new FileStream(info.FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                    info.Writer = writer;
                    info.Handler = line => { lock (writer) { try { writer.WriteLine(line); } catch (ObjectDisposedException) { } } };
                    amazon.lib.Log.writeLogEvent += info.Handler;
                }
                catch (IOException e)
                {
                    Log.Write("Cannot attach log " + info.FilePath + ": " + e.Message);
                }
                return info;
            }

            /// <summary>
            /// Deletes the oldest log files of the log folder (not the current log) until the rest fit in maxBytes;
            /// onceADay: only when the date getLastDate gives is not today's (setLastDate keeps today's).
            /// </summary>
            public static void Cleanup(long maxBytes, Func<string> getLastDate, Action<string> setLastDate, bool onceADay)
            {
                var today = DateTime.Today.ToString("yyyy-MM-dd");
                if (string.IsNullOrEmpty(LogFilePath) || (onceADay && getLastDate?.Invoke() == today))
                    return;
                setLastDate?.Invoke(today);
                var current = Path.GetFullPath(LogFilePath);
                var files = new DirectoryInfo(Path.GetDirectoryName(current)).GetFiles("*.log");
                Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                long total = 0;
                foreach (var f in files)
                {
                    if (f.FullName == current) continue;
                    total += f.Length;
                    if (total <= maxBytes) continue;
                    try { f.Delete(); } catch (IOException) { }
                }
            }

            /// <summary>Stops copying the log into the attached file and closes it; null is ignored.</summary>
            public static void DetachLog(LogStreamInfo info)
            {
                if (info?.Writer == null) return;
                amazon.lib.Log.writeLogEvent -= info.Handler;
                lock (info.Writer) info.Writer.Dispose();
                info.Writer = null;
            }
        }
    }
}
