#define SENTRY
#pragma warning disable 1591

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
#if SENTRY
using Sentry;
using Sentry.Extensibility;
using User = Sentry.SentryUser;
#endif
using static ralveto.Utils;
using vim;

namespace ralveto;

public class ExceptionSubmit
{
    private enum AssemblyStatus
    {
        Ignored,
        Loaded,
        NotLoaded
    }

    class EventInfo
    {
        public int Count { get; set; }
        public DateTime LastSentTime { get; set; }
        public DateTime FirstEventTime { get; set; }
        public int FilteredCount { get; set; }
    }

    public class EventFilter
    {
        private Dictionary<string, EventInfo> _eventInfos = new Dictionary<string, EventInfo>();
        private readonly object _lockObject = new object();
        public int LastEventFilteredCount { get; private set; }
        
        public bool ShouldSendEvent(string eventKey)
        {
            lock (_lockObject)
            {
                if (!_eventInfos.TryGetValue(eventKey, out var eventInfo))
                {
                    _eventInfos[eventKey] = new EventInfo
                    {
                        Count = 1,
                        LastSentTime = DateTime.Now,
                        FirstEventTime = DateTime.Now,
                        FilteredCount = 0
                    };
                    return true;
                }

                if (DateTime.Now - eventInfo.FirstEventTime > TimeSpan.FromHours(1))
                {
                    // сбрасываем счетчик раз в час, чтобы не совсем скрывать данные
                    LastEventFilteredCount = eventInfo.FilteredCount;
                    _eventInfos[eventKey] = new EventInfo
                    {
                        Count = 1,
                        LastSentTime = DateTime.Now,
                        FirstEventTime = DateTime.Now,
                        FilteredCount = 0
                    };
                    return true;
                }

                eventInfo.Count++;

                if (eventInfo.Count <= 5)
                {
                    eventInfo.LastSentTime = DateTime.Now;
                    return true;
                }

                // ограничение - не больше 5 репортов в минуту для одного события
                if (DateTime.Now - eventInfo.LastSentTime >= TimeSpan.FromMinutes(1))
                {
                    LastEventFilteredCount = eventInfo.FilteredCount;
                    eventInfo.FilteredCount = 0;
                    eventInfo.LastSentTime = DateTime.Now;
                    return true;
                }

                eventInfo.FilteredCount++;
                return false;
            }
        }
    }

    private class SentryLogger : IDiagnosticLogger
    {
        public bool IsEnabled(SentryLevel level)
        {
            return true;
        }

        public void Log(SentryLevel logLevel, string message, Exception exception = null, params object[] args)
        {
            var text = args == null || args.Length == 0 ? message : string.Format(message, args);
            if (logLevel == SentryLevel.Error || logLevel == SentryLevel.Fatal)
            {
                amazon.lib.Log.Write("Sentry: ERROR: " + text + ", '" + exception?.Message + "'");
            }
            else if (Utils.GlobalConfig.LogFlags.HasFlag(Utils.GlobalConfig.LogFlag.Content))
            {
                switch (message)
                {
                    case "New scope pushed.":
                    case "Configuring the scope.":
                    case "Disposing scope.":
                        return;
                }
                amazon.lib.Log.Write("Sentry: " + text);
            }
        }
    }
    
    static EventFilter _eventFilter = new EventFilter();
    
    public const int SentryMaxContextSize = 8192; // sentry.io has limit for 8KB
    
    public const string WebCategory = "Web";
    public const string LogStopwatchCategory = "LogStopwatch";
    private static Thread threadInit;
    private static Dictionary<string, AssemblyStatus> sentryAssemlies;
    private static object sentryAssemliesLock = new ();
    
    private static void AddAssemblyWithReferences(Assembly assembly_, string name, Dictionary<string, AssemblyStatus> lst)
    {
        if (name == null)
        {
            if (assembly_ == null)
                throw new ArgumentNullException(nameof(assembly_), "Both assembly_ and name must not be null");
            name = assembly_.GetName().Name;
        }
        if (lst.TryGetValue(name, out var status) && assembly_ == null || status == AssemblyStatus.Loaded)
            return;
        try
        {
            if (assembly_ == null)
                assembly_ = Assembly.Load(name);
            lst[name] = AssemblyStatus.Loaded;
            foreach (var r in assembly_.GetReferencedAssemblies())
            {
                AddAssemblyWithReferences(null, r.Name, lst);
            }
        }
        catch (Exception)
        {
            lst[name] = AssemblyStatus.NotLoaded;
        }
    }

    // https://github.com/getsentry/sentry-dotnet/issues/603
    private static void RedirectAssembly(string shortName, Version targetVersion, string publicKeyToken, string additionalSearchPath)
    {
        ResolveEventHandler handler = null;
        handler = (sender, args) => {
            // Use latest strong name & version when trying to load SDK assemblies
            var requestedAssembly = new AssemblyName(args.Name);
            if (requestedAssembly.Name != shortName)
                return null;

            AppDomain.CurrentDomain.AssemblyResolve -= handler;
            Assembly assembly = null;
            if (string.IsNullOrEmpty(additionalSearchPath))
            {
                Log.Write(string.Format("Redirecting assembly load of '{0}', loaded by {1} to ver={2}",
                    args.Name,
                    args.RequestingAssembly == null ? "(unknown)" : args.RequestingAssembly.FullName, targetVersion));
                requestedAssembly.Version = targetVersion;
                requestedAssembly.SetPublicKeyToken(new AssemblyName("x, PublicKeyToken=" + publicKeyToken).GetPublicKeyToken());
                requestedAssembly.CultureInfo = System.Globalization.CultureInfo.InvariantCulture;
                    
                assembly = Assembly.Load(requestedAssembly);
            }
            else
            {
                var fullPath = Path.Combine(additionalSearchPath, requestedAssembly.Name + ".dll");
                Log.Write($"RedirectAssembly '{args.Name}': try load from '{fullPath}'");
                assembly = Assembly.LoadFile(fullPath);
                Log.Write($"..loaded {assembly.FullName}");
                PrepareRedirectAssembly(assembly);
            }
            return assembly;
        };
        AppDomain.CurrentDomain.AssemblyResolve += handler;
    }

    private static string GetBinaryPath()
    {
        string bin = null;
        var instPath = Utils.GetInstallPath(true);
        if (string.IsNullOrEmpty(instPath))
            Log.Write("No 'InstallPath' in registry");
        else
            bin = Path.Combine(instPath, "Bin");
        return bin;
    }
    
    static void PrepareRedirectAssembly(Assembly assembly)
    {
        lock (sentryAssemliesLock)
        {
            var bin = GetBinaryPath();
            if (bin != null)
            {
                if (sentryAssemlies == null)
                    sentryAssemlies = new Dictionary<string, AssemblyStatus>
                    {
                        { "System.Net.Http", AssemblyStatus.Ignored },
                        { "System", AssemblyStatus.Ignored },
                        { "System.Core", AssemblyStatus.Ignored },
                        { "System.Numerics", AssemblyStatus.Ignored },
                        { "System.Runtime.Serialization", AssemblyStatus.Ignored },
                        { "System.Runtime.InteropServices.RuntimeInformation", AssemblyStatus.Ignored }
                    };
                using (var _ = Utils.LogStopwatch.New("traverseAssembies for " + assembly.GetName().Name, null, true))
                {
                    AddAssemblyWithReferences(assembly_: assembly, name: null, lst: sentryAssemlies);
                }
                foreach (var kv in sentryAssemlies)
                {
                    if (kv.Value == AssemblyStatus.NotLoaded)
                        RedirectAssembly(kv.Key, null, null, bin);
                }
            }
        }
    }

    const int defaultHeaderSize = 1024;
    public static void InitSentry(string product = "Evvirel")
    {
        if (!HostApp.IsRuntimePcOrUnity)
        {
            Log.Write($"InitSentry: Sentry disabled for platforms");
            return;
        }

        threadInit = new Thread(() =>
        {
#if SENTRY
            var bin = GetBinaryPath();
            if (bin != null)
                RedirectAssembly("Sentry", null, null, bin);

            RedirectAssembly("Microsoft.Bcl.AsyncInterfaces", new Version(8, 0, 0, 0), "cc7b13ffcd2ddd51", null);
            RedirectAssembly("System.Runtime.CompilerServices.Unsafe", new Version(6, 0, 0, 0), "b03f5f7f11d50a3a", null);
            RedirectAssembly("System.Text.Json", new Version(8, 0, 0, 5), "cc7b13ffcd2ddd51", null);
            while (true)
            {
                if (LogHelper.LogFilePath != null)
                {
                    Thread.Sleep(200);
                    break;
                }
                Thread.Sleep(200);
            }
            // one at a time in the whole process: InitSentry2's lock is its application domain's, and inits of apps in
            // other domains at once crashed Mono too (threads of several domains in SentrySdk.Init in the crash report)
            using (var oneAtATime = new Mutex(false, "Evvirel.InitSentry." + System.Diagnostics.Process.GetCurrentProcess().Id))
            {
                try { oneAtATime.WaitOne(); } catch (AbandonedMutexException) { } // held by a domain unloaded meanwhile: this thread's now
                try { InitSentry2(product); } finally { oneAtATime.ReleaseMutex(); }
            }
#endif
        })
        { IsBackground = true };
        threadInit.Start();
    }

    // one at a time: apps started in one process each init Sentry, and the IsEnabled check below only holds if
    // they don't race (two SentrySdk.Init at once crash Mono)
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    private static void InitSentry2(string product = "Evvirel")
    {
#if SENTRY
        using var _ = Utils.LogStopwatch.New("InitSentry2", null, true);

        if (!IsSentrySupported())
        {
            Log.Write($"InitSentry: Sentry disabled for platforms");
            return;
        }

        if (SentrySdk.IsEnabled)
            return;

        try
        {
            var environment = Utils.GlobalConfig.GetSettingsMode() == GlobalConfig.Mode.Stage ? "stage" : "prod";

            var version = Utils.ProductVerWeb;
            try
            {
                Log.Write($"InitSentry for '{product}'");
                SentrySdk.Init(o =>
                {
                    o.Dsn = "https://examplePublicKey@o0.ingest.sentry.io/0";
                    o.Debug = true;
                    o.TracesSampleRate = 1;
                    o.Release = $"{product}@{version}";
                    o.Environment = environment;
                    o.DiagnosticLogger = new SentryLogger();
                    if (IsDisableAppDomainUnhandledException())
                        o.DisableAppDomainUnhandledExceptionCapture();
                    if (IsDisableTaskUnobservedTaskException())
                        o.DisableUnobservedTaskExceptionCapture();

                    o.TracesSampleRate = 1.0;
                    o.TracesSampler = context =>
                    {
                        if (context.TransactionContext.IsParentSampled.HasValue)
                            return context.TransactionContext.IsParentSampled.Value ? 1 : 0;

                        return null;
                    };

                    o.SetBeforeSend((sentryEvent) =>
                    {
                        if (((sentryEvent.Environment.Contains("stage") || sentryEvent.Environment == "debug") &&
                            sentryEvent.Exception is HttpRequestException) || sentryEvent.Exception is IWebRequestWrapException)
                        {
                            Log.WarningOnce(10, $"skip '{sentryEvent.Exception.GetType()}' for '{sentryEvent.Environment}' environment");
                            return null;
                        }

                        string eventKey = sentryEvent.Exception?.GetType().Name ?? sentryEvent.Message?.ToString();

                        if (!_eventFilter.ShouldSendEvent(eventKey))
                        {
                            Log.WriteOnce(1, $"skip frequently event '{eventKey}'");
                            return null;
                        }
                        
                        if (_eventFilter.LastEventFilteredCount > 0)
                        {
                            sentryEvent.SetTag("FilteredEvents", _eventFilter.LastEventFilteredCount.ToString());
                        }

                        sentryEvent.ServerName = null;
                        AddInfoToScope(sentryEvent);
                        
                        return sentryEvent;
                    });
                });
                // manually configure DeviceId, because it is *too late** by now !!!
                SentrySdk.ConfigureScope(scope =>
                {
                    AddInfoToScope(scope, null, HostApp.IsRuntimePcOrUnity);
                });
            }
            catch (Exception e)
            {
                Log.Write($"Error initializing Sentry: '{e.Message}'");
            }
        }
        catch (Exception ex)
        {
            Log.Write($"Error initializing Sentry #2: '{ex.Message}'");
        }
#endif
    }

    private static void WaitForInit(string sender)
    {
        if (threadInit != null)
        {
            int w = 5;
            while (w-- > 0)
            {
                if(threadInit.Join(1000))
                    break;
                else 
                    Log.Write($"{sender}: wait sentry init...");
            }
        }
    }

    private static void SendExceptionSentry(Exception ex, string body = null, string requestUrl = null)
    {
        if (IsSentrySupported())
        {
            try
            {
                SentrySdk.CaptureException(ex, scope =>
                {
                    AddInfoToScope(scope);
                    if (!string.IsNullOrEmpty(body))
                        scope.Contexts["CRASH"] = new SentryData<string>(body);
                    if (requestUrl != null)
                        scope.Request = new Sentry.SentryRequest() { Url = requestUrl };
                });
            }
            catch (Exception ee)
            {
                Log.Write("error at SendExceptionSentry: " + ee.Message);
            }
        }
    }

    private static User CreateUser(string deviceId = null, bool deviceIdReady = false)
    {
        if (deviceId == null || deviceId.Length < 4)
        {
            deviceId = "unknown";
            if (deviceIdReady)
            {
                try
                {
                    deviceId = GlobalConfig.DeviceId;
                }
                catch
                {
                }
            }
        }
        var userName = "n/a";
        try
        {
            userName = Environment.UserName;
        }
        catch (Exception)
        {
        }

        return new User { Id = deviceId, IpAddress = "{{auto}}", Username = userName };
    }

    private static void AddInfoToScope(IEventLike scope, string deviceId = null, bool deviceIdReady = true)
    {
        scope.User = CreateUser(deviceId, deviceIdReady);

        scope.SetTag("Runtime", HostApp.runtime.ToString());
        scope.SetTag("HostId", HostApp.id.ToString());
    }

    private static string AttachLog(string body, int maxLogSize)
    {
        try
        {
            var fullLogEOL = new StringBuilder();
            fullLogEOL.Append("\nLog :");
            fullLogEOL.Append(Environment.NewLine);
            if (body.Length < maxLogSize)
            {
                Log.FullLogLimited(fullLogEOL, maxLogSize - body.Length, body, Log.LineMarker);
                body += fullLogEOL;
            }
        }
        catch (Exception ex)
        {
            Log.Write($"exception during attach log ({ex})");
        }
        return body;
    }

    public static bool IsSentrySupported()
    {
        return HostApp.IsRuntimePcOrUnity;
    }

    public static bool IsDisableAppDomainUnhandledException()
    {
        switch (vim.HostApp.id)
        {
            case vim.HostApp.Id.Revit:
                return true;
            default:
                return false;
        }
    }

    public static bool IsDisableTaskUnobservedTaskException()
    {
        switch (vim.HostApp.id)
        {
            case vim.HostApp.Id.Revit:
                return true;
            default:
                return false;
        }
    }

    public static void Send(string subject, string body, string product = null, string version = null, string deviceId = null,
        bool attachLogs = false)
    {
        if (!IsSentrySupported())
        {
            Log.Write($"Sending exception not supported for {HostApp.runtime} ({subject})");
            return;
        }

        WaitForInit("Send");
        if (attachLogs)
            body = AttachLog(body, SentryMaxContextSize);

        var level = SentryLevel.Fatal;
        if (string.IsNullOrEmpty(subject))
            subject = MakeSubjectString(product);
        else
        {
            if (subject.Contains("error"))
                level = SentryLevel.Error;
        }

        SentrySdk.CaptureMessage(subject, scope =>
        {
            if (body.Length > SentryMaxContextSize)
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                var logName = string.IsNullOrEmpty(LogHelper.LogFilePath) ? "log.txt" : Path.GetFileName(LogHelper.LogFilePath);
                
                scope.AddAttachment(bytes, logName, AttachmentType.Default, "text/plain;charset=UTF-8");
            }

            scope.Contexts["CRASH"] = new SentryData<string>(body);

            if (apeendedFilePath != null)
            {
                scope.AddAttachment(apeendedFilePath, AttachmentType.Default, "text/plain");
                apeendedFilePath = null;
            }

            AddInfoToScope(scope);
        }, level);
    }

    public static IDisposable AddScopedBreadcumb(string message, string category = null, string type = null, IDictionary<string, string> data = null, BreadcrumbLevel level = BreadcrumbLevel.Info)
    {
        var disp = SentrySdk.PushScope();
        if (AddBreadcumb(message, category, type, data, level))
            return disp;
        disp?.Dispose();
        return null;
    }

    public static bool AddBreadcumb(string message, string category = null, string type = null, IDictionary<string, string> data = null, BreadcrumbLevel level = BreadcrumbLevel.Info)
    {
        try
        {
            if (!IsSentrySupported())
                return false;
            WaitForInit("AddBreadcumb");
            SentrySdk.AddBreadcrumb(message, category, type, data, level);
            return true;
        }
        catch (Exception ee)
        {
            Log.Write("exception at AddBreadcumb: " + ee.Message);
        }
        return false;
    }

    private static bool FindEOL(StringBuilder fullLog, ref int pos)
    {
        int peekMax = 100;
        for (int peekPos = 0; true; peekPos++)
        {
            bool eol = true;
            for (int i = 0; i < Environment.NewLine.Length; i++)
            {
                if (fullLog[i + peekPos + pos] != Environment.NewLine[i])
                {
                    eol = false;
                    break;
                }
            }

            if (eol)
            {
                pos += ++peekPos;
                return true;
            }

            if (peekPos + 1 >= peekMax)
                return false;
        }
    }

    public static void TrimText(System.Text.StringBuilder fullLog, System.Text.StringBuilder body, int maxLogSize, string importantText)
    {
        TrimText(fullLog, body, maxLogSize, defaultHeaderSize, importantText);
    }

    public static void TrimText(System.Text.StringBuilder fullLog, System.Text.StringBuilder body, int maxLogSize, int header_size = defaultHeaderSize, string importantText = null)
    {
        if (fullLog.Length > maxLogSize)
        {
            // truncate in the middle, get N chars from start and N from end
            FindEOL(fullLog, ref header_size);
            body.Append(fullLog.ToString(0, header_size));
            body.AppendLine(".........");
            body.AppendLine();
            var start = fullLog.Length - (maxLogSize - header_size);

            body.Append(fullLog.ToString(start, fullLog.Length - start));
        }
        else
        {
            body.Append(fullLog);
        }
    }

    private static string apeendedFilePath;

    public static int logAppendFile(string path, int startPos, System.Text.StringBuilder body, int maxLogSize)
    {
        if (SentrySdk.IsEnabled)
        {
            if (apeendedFilePath != null)
                Log.Write($"ExceptionSubmit.logAppendFile: prev file not appended yet and will be lost ('{apeendedFilePath}')");
            apeendedFilePath = path;
            body.AppendLine($"{Environment.NewLine}Append file:{path}{Environment.NewLine}");
        }
        else
        {
            try
            {
                using (var logFile = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var sr = new StreamReader(logFile);

                    body.AppendLine($"{Environment.NewLine}Editor log:{Environment.NewLine}");
                    if (startPos > 0)
                        body.AppendLine("......");
                    logFile.Position = startPos;
                    var fullLog = new StringBuilder(sr.ReadToEnd());
                    TrimText(fullLog, body, maxLogSize, defaultHeaderSize);
                    return startPos + fullLog.Length;
                }
            }
            catch (Exception ex)
            {
                Log.Write("WARN : logAppendFile : [{0}]", ex.Message);
            }
        }
        return 0;
    }

    private static readonly char[] reserverChars = new char[] { '%', '&', '?', '+' };
    private static readonly string[] reserverStr = new string[] { "%25", "%26", "%3F", "%2B" };

    private static string GetMaskedString(string str)
    {
        int startIndex = 0;

        if (string.IsNullOrEmpty(str))
            return str;

        while (true)
        {
            startIndex = str.IndexOfAny(reserverChars, startIndex);
            if (startIndex < 0)
                break;

            char currentReserved = str[startIndex];
            int index = Array.IndexOf(reserverChars, currentReserved);
            str = str.Remove(startIndex, 1);
            str = str.Insert(startIndex, reserverStr[index]);
            startIndex += reserverStr[index].Length;
        }

        return str;
    }
    
    public static bool AcceptAllCertifications(object sender, X509Certificate certification, X509Chain chain,
        System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
    }

    public static void doSendReport(string productName, StringBuilder error_sb, bool isInfo, bool async = true)
    {
        string report_subject = isInfo ? ExceptionSubmit.MakeSubjectString(productName, isInfo: true) : null;
        WaitCallback w = state =>
        {
            Send(report_subject, error_sb.ToString(), productName, null, null, attachLogs: true);
        };
        if (async)
            ThreadPool.QueueUserWorkItem(w);
        else
            w(null);
    }

    public static string MakeSubjectString(string product, bool isInfo = false)
    {
        var subject = $"v5 {Utils.ProductVerWeb} {product} {(isInfo ? "error" : "bug")} report from ";
        try
        {
            subject += Environment.UserName;
        }
        catch (Exception)
        {
        }

        return subject;
    }

    public static void SendException(Exception ex, bool forceSentry = false)
    {
        SendException(ex, null, forceSentry);
    }

    public static void SendWebException(Exception ex, string requestUrl)
    {
        SendException(ex, null, false, requestUrl);
    }

    public static void SendException(Exception ex, string body, bool forceSentry = false, string requestUrl = null)
    {
        WaitForInit("SendException");
        if (HostApp.IsRuntimePcOrUnity)
            SendExceptionSentry(ex, body, requestUrl);
        else if (ex != null && !forceSentry)
        {
            Log.Write($"Sending exception not supported for {HostApp.runtime} ({ex.Message})");
        }
    }

    public static void SendReport(string error_string, bool isInfo)
    {
            var product = "Navis ";
            string report_subject = isInfo ? MakeSubjectString(product, isInfo: true) : null;
            ThreadPool.QueueUserWorkItem(state =>
            {
                ExceptionSubmit.Send(report_subject, error_string, product, null, null, attachLogs: true);
            });
    }
}

public class LoadingCadException : LocalizedMessageExceptionBase
{
    public LoadingCadException(string message, string description = "")
        : base(message, description)
    {
    }
}

public class LocalizedMessageExceptionBase : Exception
{
    public string Description { get; }

    protected LocalizedMessageExceptionBase(string message, string description = "")
        : base(message)
        => Description = description;
}

public readonly struct RegionInfo : IEquatable<RegionInfo>
{
    public const char Separator = ':';
    private const string Stage = "stage";
    public string Id { get; private init; }
    public GlobalConfig.Mode Environment { get; private init; }

    public static RegionInfo? From(ServerNode serverNode)
    {
        if (serverNode == null)
            return null;
        return new RegionInfo
        {
            Id = serverNode.id,
            Environment = Utils.GlobalConfig.GetSettingsMode()
        };
    }

    public static RegionInfo? From(string regionString)
    {
        if (string.IsNullOrEmpty(regionString))
            return null;
        var parts = regionString.Split(Separator);
        if (!parts.Any())
            return null;
        return new RegionInfo
        {
            Id = parts.FirstOrDefault(),
            Environment = parts.Length > 1 && parts[1] == Stage ? GlobalConfig.Mode.Stage : GlobalConfig.Mode.Prod
        };
    }

    public override string ToString() => Environment switch
    {
        GlobalConfig.Mode.Stage => $"{Id}{Separator}{Stage}",
        _ => Id ?? string.Empty
    };

    public override bool Equals(object other) =>
        other is RegionInfo regionInfo && Equals(regionInfo);

    public bool Equals(RegionInfo other) =>
        Id == other.Id
        && Environment == other.Environment;

    public static bool operator ==(RegionInfo left, RegionInfo right) =>
        left.Equals(right);

    public static bool operator !=(RegionInfo left, RegionInfo right) =>
        !(left == right);

    public override int GetHashCode() =>
        (Id?.GetHashCode() ?? 0) * 397 ^ (int)Environment;

}

public static class SystemHealthChecker
{
    private const int POSSIBLY_LOW_DISK_SPACE = 10 * 1024 * 1024;

    public static string CheckDiskSize(string projectFolderName, vim.ExportParams exportParams,
        long? cadSize = null)
    {
        try
        {
            var projectDir = ProjectReference.MakeProjectDir(projectFolderName);
            var neededFreeDiskSpace = EstimateNeededSize(projectDir, exportParams, cadSize);
            var projectDrive = new DriveInfo(projectDir);
            var availableDiskSpace = projectDrive.AvailableFreeSpace;
            neededFreeDiskSpace = 3L * neededFreeDiskSpace / 2L; // since we can have file duplicates (in zip and in .scene folder) + 50% is for safe
            var freeDiskSpaceDip = neededFreeDiskSpace - availableDiskSpace;
            Task.Run(() => { Log.Write(GetSystemMemoryInfo()); });
            Log.Write(
                $"{availableDiskSpace.ToMBString()} available on {projectDrive.Name}, required disk space: {neededFreeDiskSpace.ToSizeString(false)}");
            if (freeDiskSpaceDip > POSSIBLY_LOW_DISK_SPACE)
            {
                Log.Write("Possible low disk space.");
                var diskSizeMb = neededFreeDiskSpace / 1024 / 1024;
                return string.Format(PellaTia.Resources.InsufficientDiskSpace,
                    diskSizeMb, projectDrive.Name);
            }
        }
        catch (Exception ex)
        {
            Log.Write($"Exception at CheckDiskSize: {ex.Message}");
        }

        return null;
    }

    public static string GetSystemMemoryInfo()
    {
        try
        {
            var info = Utils.GetHardwareInfo();
            return "RAM: " + info.system_memory + " MB total, " + DorviLin.DeviceInfo.GetAvailMem().ToMBString() + " avail";
        }
        catch
        {
        }

        return "System memory info is unavailable";
    }

    private static long EstimateNeededSize(string projectDir, vim.ExportParams exportParams, long? cad3dSize)
    {
        if (!Directory.Exists(projectDir))
            return cad3dSize.GetValueOrDefault();

        var result = 0L;
        if (exportParams.model3d)
        {
            if (cad3dSize == null)
            {
                var modelDir = Path.Combine(projectDir, ".scene");
                result = Utils.DirectorySize(new vim.AppOp.Context("Model3d"), modelDir, "", true, null, null);
            }
            else
            {
                result = cad3dSize.Value;
            }
        }

        if (exportParams.sheets)
        {
            var drawingsDir = Path.Combine(projectDir, ".sheets");
            result += Utils.DirectorySize(new vim.AppOp.Context("Sheets"), drawingsDir, "", true, null, null);
        }

        return result;
    }
}
