/*
 * Keeps an in-process text log shared by all threads. The Write overloads format text into a
 * shared buffer behind the current indent and pass the line to WriteImpl. WriteImpl stamps the
 * line with a running number, thread id and time, stores it, and echoes it to the console and to
 * writeLogEvent subscribers. Stored lines first fill a fixed header of 100 lines, kept until
 * ClearAll, and then a rolling list trimmed 100 lines at a time. On top of this sit repeat-limited
 * writes keyed by format, a capped set of distinct warnings, and an error table that captures the
 * lines written with each error. ClearErrors copies that table into the snapshot that
 * FullLogLimited and AppendImportanceLines match against a 'key : count' listing from
 * GetErrorsString.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ralveto;
using static ralveto.Utils;

#nullable enable

#pragma warning disable IDE1006 // Стили именования
namespace amazon.lib
{
	public static class Log
	{
		/// <summary>
		/// Separates an error's key from its count in GetErrorsString, and ExtractErrorInfo splits
		/// on the same string, so both depend on this one value.
		/// </summary>
		private const          string                       ERROR_TEXT_DELIM = " : ";

		public delegate void WriteLogEventHandler(string str);

		/// <summary>
		/// Raised with each output line, prefix included, and with day-change date lines. Handlers
		/// run inside WriteImpl's lock on _log, and their exceptions are swallowed.
		/// </summary>
		public static event WriteLogEventHandler? writeLogEvent;
		/// <summary>
		/// Index into _log that PushToLogWithCleanupPrevious shifts down when old lines are
		/// dropped, so it keeps pointing at the same line.
		/// </summary>
		public static int                         LineMarker { get; set; } = 0;

		public delegate void FlushLogEventHandler();

		/// <summary>
		/// Invoked only by Flush, under the formatting lock, and any exception it throws is
		/// swallowed.
		/// </summary>
		public static event FlushLogEventHandler? flushLogEvent;

		/// <summary>
		/// _log is trimmed when it reaches MaxLogSize + LogCleanSize lines, which equals its
		/// initial capacity of 2100. _logHeader keeps the first HeaderSize lines ever written.
		/// </summary>
		private static readonly List<string> _log       = new(2100);
		private static readonly List<string> _logHeader = new(100);
		public const            int          HeaderSize = 100;
		public const            int          MaxLogSize = 2000;
		public const            int          LogCleanSize = 100;
		/// <summary>
		/// Running number printed in each entry's prefix. It counts WriteImpl calls, not stored
		/// lines, and neither Clear nor ClearAll resets it.
		/// </summary>
		private static          int          _totalLines;

		/// <summary>
		/// Day of month of the last written line. A value of 0 means nothing has been written yet,
		/// so the first line prints no date.
		/// </summary>
		private static int _lastDay;
		public const  string DayChangeDateFormat = "yyyy:MM:dd";

		public static bool Enabled { get; set; } = true;

		/// <summary>
		/// Current indent in spaces, changed by PushIndent and PopIndent under _indentLock and read
		/// during formatting without that lock.
		/// </summary>
		private static int _indent;
		private const  int NumberOfSpacesForIndent = 2;

		/// <summary>
		/// Shared scratch buffer for formatting, touched only under _stringBufferLock; each Write
		/// turns it into a string before releasing the lock.
		/// </summary>
		private static readonly StringBuilder StringBuffer = new(1024);
		private static readonly object _stringBufferLock = new();
		public static bool MuteConsoleWrite { get; set; } = false;

		/// <summary>
		/// Holds one prefixed output line at a time and is used only inside WriteImpl, under the
		/// lock on _log.
		/// </summary>
		private static readonly StringBuilder _logLineBuffer = new();

		/// <summary>
		/// Copies header lines and then rolling lines into a new list while holding the lock on
		/// _log; startLine 0 is the first header line.
		/// </summary>
		public static List<string> GetLog(int startLine = 0)
		{
			lock (_log) return _logHeader.Concat(_log).Skip(startLine).ToList();
		}

		private static readonly object _indentLock = new();

		/// <summary>
		/// Takes the lock for each element only, so a slow enumeration does not block writers. The
		/// loop ends at the first index found at or past Count, so lines appended in the meantime
		/// are included.
		/// </summary>
		private static IEnumerable<string> IterateOverLocked( List<string> lines, int startLine = 0 )
		{
			for (int i = startLine; ;)
			{
				string? line = null;
				lock (lines) if ( i < lines.Count ) line = lines[i++];
				if (line == null) break;
				yield return line;
				line = null;
			}
		}
		/// <summary>
		/// startLine counts from the first header line, across _logHeader and _log together.
		/// </summary>
		public static IEnumerable<string> EnumerateAllLogLines( int startLine = 0 ) =>
			IterateOverLocked(_logHeader) .Concat(IterateOverLocked(_log)).Skip(startLine);

		/// <summary>
		/// Meant for a using block: construction adds one indent step and Dispose removes it once,
		/// with the _disposed flag making a second Dispose do nothing.
		/// </summary>
		public class ScopedIndent : IDisposable
		{
			private bool _disposed;

			public ScopedIndent()
			{
				PushIndent();
			}

			public void Dispose()
			{
				if (_disposed) return;
				_disposed = true;
				PopIndent();
			}
		}
		/// <summary>
		/// Does nothing while logging is disabled. The lock keeps the flush from running while a
		/// Write is formatting into the shared buffer.
		/// </summary>
		public static void Flush()
		{
			if ( !Enabled ) return;
			lock (_stringBufferLock)
			{
				if (flushLogEvent != null)
				{
					try
					{
						flushLogEvent();
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Conditional on DEBUG, so in other builds these calls and the evaluation of their
		/// arguments are removed.
		/// </summary>
		[Conditional( "DEBUG" )]
		public static void DebugWrite(string format, params object[] prms) => Write("dbg: " + format, prms);

		[Conditional( "DEBUG" )]
		public static void DebugWrite(string text) => Write("dbg: " + text);
		private static StringBuilder AppendIndent(this StringBuilder sb, int count) => sb.Append(' ', count);
		/// <summary>
		/// Each Write variant builds its line under _stringBufferLock, indent first, and calls
		/// WriteImpl only after releasing that lock, so formatting and storing take separate locks.
		/// </summary>
		public static void Write(string text)
		{
			if (!Enabled) return;
			string line;
			lock (_stringBufferLock) { line = StringBuffer.Clear().AppendIndent(_indent).Append(text).ToString(); }
			WriteImpl(line);
		}
		/// <summary>
		/// fillText receives the shared buffer already holding the indent and runs under the
		/// formatting lock; whatever it appends becomes the line. A null callback writes nothing.
		/// </summary>
		public static void Write(Action<StringBuilder> fillText)
		{
			if ( !Enabled || fillText == null ) return;
			string line;
			lock (_stringBufferLock)
			{
				fillText(StringBuffer.Clear().AppendIndent(_indent));
				line = StringBuffer.ToString();
			}
			WriteImpl(line);
		}
		/// <summary>
		/// Writes only if GlobalConfig reports the flag as set, and puts the flag name in front, as
		/// in '[LogFlags.Name] text'.
		/// </summary>
		public static void Write(GlobalConfig.LogFlag flags, string text)
		{
			if (GlobalConfig.HasLogFlags(flags)) Write($"[LogFlags.{flags}] {text}");
		}
		public static void Write(GlobalConfig.LogFlag flags, string format, params object[] prms)
		{
			if (GlobalConfig.HasLogFlags(flags)) Write($"[LogFlags.{flags}] {format}", prms);
		}
		public static void Write(string format, params object[] prms)
		{
			if (!Enabled)
				return;

			string line;
			lock (_stringBufferLock)
			{
				var sb = StringBuffer.Clear().AppendIndent(_indent).AppendFormat(format, prms);
				line = sb.ToString();
			}
			WriteImpl(line);
		}
		public static void Write(string format, object prm1)
		{
			if (!Enabled)
				return;

			string line;
			lock (_stringBufferLock)
			{
				var sb = StringBuffer.Clear().AppendIndent(_indent).AppendFormat(format, prm1);
				line = sb.ToString();
			}
			WriteImpl(line);
		}
		public static void Write(string format, object prm1, object prm2)
		{
			if (!Enabled)
				return;

			string line;
			lock (_stringBufferLock)
			{
				var sb = StringBuffer.Clear().AppendIndent(_indent).AppendFormat(format, prm1, prm2);
				line = sb.ToString();
			}
			WriteImpl(line);
		}
		public static void Write<T1, T2>(string format, T1 prm1, T2 prm2)
		{
			if (!Enabled)
				return;

			string line;
			lock (_stringBufferLock)
			{
				var sb = StringBuffer.Clear().AppendIndent(_indent).AppendFormat(format, prm1, prm2);
				line = sb.ToString();
			}
			WriteImpl(line);
		}

		/// <summary>
		/// The console and the event are tried separately, so a failing console still lets
		/// subscribers see the line; exceptions from either are swallowed.
		/// </summary>
		private static void doWriteStr(string str)
		{
			if (!MuteConsoleWrite)
			{
				try
				{
					Console.WriteLine(str);
				}
				catch
				{
				}
			}

			if (writeLogEvent != null)
			{
				try
				{
					writeLogEvent(str);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// When a written text ends with this suffix, every output line of that text gets the
		/// suffix appended for the console and writeLogEvent, while the stored copy stays without
		/// it.
		/// </summary>
		public static  string? ViewerToAmazonLibSuffix { get; set; } = null;
		private static void    WriteImpl(string str)
		{
			lock (_log)
			{
				// Multi-line text becomes separate entries that share one running number.
				var lines = str.Split(new[] { "\n", Environment.NewLine }, StringSplitOptions.None);
				bool viewLineWriteAgain = ViewerToAmazonLibSuffix != null && str.EndsWith(ViewerToAmazonLibSuffix);
				var sb = new StringBuilder();
				// Builds a prefix such as '   42: tid:   7: <time> : ', with the counter
				// right-aligned in 5 characters and the thread id in 4; _totalLines grows once per
				// call.
				sb.AppendFormat("{0,5}: tid:{1,4}: {2} : ", _totalLines++, Environment.CurrentManagedThreadId, ralveto.Utils.TryGetDate("HH:mm:ss.fff"));

				for (int i = 0; i < lines.Length; ++i)
				{
					_logLineBuffer.Clear();
					// From the second line on, the prefix is replaced by spaces as wide as the
					// prefix plus the indent. This lines continuation lines up under the first
					// line's text, and the padding stays for all remaining lines.
					if (i == 1)
					{
						int N = sb.Length;
						sb.Clear().AppendIndent(N + _indent);
					}
					_logLineBuffer.Append(sb);
					_logLineBuffer.Append(lines[i]);
					// The first HeaderSize lines ever written fill the header, and every later
					// line goes to the rolling list.
					if (_logHeader.Count < HeaderSize)
						_logHeader.Add(_logLineBuffer.ToString());
					else
						PushToLogWithCleanupPrevious();

					// Only the day of month is compared. On a change, a date line goes to the
					// console and subscribers but is not stored.
					int day = DateTime.Now.Day;
					int lastDayLocal = _lastDay;
					if ( lastDayLocal == 0 )
						_lastDay = day;
					else if (_lastDay != day)
					{
						_lastDay = day;
						doWriteStr(ralveto.Utils.TryGetDate(DayChangeDateFormat));
					}

					// The suffix is appended after the line is stored, so only the output copy
					// carries it.
					if (viewLineWriteAgain) _logLineBuffer.Append(ViewerToAmazonLibSuffix);
					doWriteStr(_logLineBuffer.ToString());
				}
			}
		}

		/// <summary>
		/// Once _log holds 2100 lines, the oldest 100 are dropped before adding, so the list stays
		/// between 2000 and 2100 lines. LineMarker moves with the kept lines: for example, 150
		/// becomes 50 and 40 becomes 0.
		/// </summary>
		private static void PushToLogWithCleanupPrevious()
		{
			if (_log.Count >= MaxLogSize+LogCleanSize)
			{
				_log.RemoveRange(0, LogCleanSize);
				if (LineMarker > 0)
				{
					LineMarker -= LogCleanSize;
					if (LineMarker < 0) LineMarker = 0;
				}
			}
			_log.Add(_logLineBuffer.ToString());
		}
		/// <summary>
		/// Formats a byte count and returns the whole builder's text, including anything it held
		/// before. For example, 300 gives '300 B', 2048 gives '2.00 KB', 20480 gives '20 KB' by
		/// integer division, and 3145728 gives '3.00 MB'. Decimals follow the current culture.
		/// </summary>
		public static string appendSizeString(StringBuilder? stringBuffer, long n)
		{
			stringBuffer ??= new StringBuilder();
			if (n < 10 * 1024)
			{
				if ( n < 500 )
					stringBuffer.Append(n).Append(" B");
				else
					stringBuffer.AppendFormat("{0:0.00} KB", 1f*n/1024);
			}
			else
			if( n < 1024 * 1024 )
				stringBuffer.Append(n/(1024)).Append(" KB");
			else
				stringBuffer.AppendFormat("{0:0.00} MB", 1f*n/(1024*1024));
			return stringBuffer.ToString();
		}

		public static void PushIndent()
		{
			lock (_indentLock) _indent += NumberOfSpacesForIndent;
		}

		/// <summary>
		/// Never lets the indent drop below zero, so an extra pop is ignored.
		/// </summary>
		public static void PopIndent()
		{
			lock (_indentLock)
				if (_indent >= NumberOfSpacesForIndent) _indent -= NumberOfSpacesForIndent;
		}
		/// <summary>
		/// Clears only the rolling lines and leaves the header; ClearAll removes both.
		/// </summary>
		public static void Clear()
		{
			lock (_log)
				_log.Clear();
		}
		public static void ClearAll()
		{
			lock (_logHeader)
				_logHeader.Clear();
			Clear();
		}
		/// <summary>
		/// Each list is counted under its own lock, so the sum is not one snapshot if writes happen
		/// in between.
		/// </summary>
		public static int LogLineCountLocked
		{
			get
			{
				int logCount;
				lock (_logHeader) logCount = _logHeader.Count;
				int logCnt;
				lock (_log) logCnt = _log.Count;
				return logCount + logCnt;
			}
		}
		/// <summary>
		/// Unlocked count for callers that already hold the lock on _log.
		/// </summary>
		private static int LogLineCountNonLocked => _logHeader.Count + _log.Count;
		public static string FullLog(int startLine = 0)
		{
			var sb = new StringBuilder();
			FullLog(sb, startLine);
			return sb.ToString();
		}
		/// <summary>
		/// Appends the stored lines from startLine on, each with a newline; a startLine beyond the
		/// stored count appends nothing. A failure while copying is recorded and written to the log
		/// only after the lock is left.
		/// </summary>
		public static void FullLog(StringBuilder? sb, int startLine = 0)
		{
			sb ??= new StringBuilder();
			string? str = null;
			lock (_log)
			{
				if (LogLineCountNonLocked < startLine) return;
				var fullLog = GetLog(startLine);
				try
				{
					foreach ( var line in fullLog )
					{
						sb.AppendLine(line);
					}
				}
				catch (Exception ex)
				{
					str = $"FullLog.Exception: startLine {startLine}, fullLog.Count {fullLog.Count} err: {ex}";
				}
			}
			if (str != null) Write(str);
		}
		
		/// <summary>
		/// For each error named in importantText, appends the lines captured when that error was
		/// written, followed by a dotted separator. importantText is parsed as GetErrorsString
		/// output, and any exception, such as one from a null text, is swallowed.
		/// </summary>
		public static void AppendImportanceLines(StringBuilder body, string importantText)
		{
			try
			{
				var errors = ExtractErrorInfo(importantText);
				foreach ( var error in errors )
				{
					foreach( var line in error.info )
					{
						body.AppendLine(line);
					}
					body.AppendLine(".........");
				}

			}
			catch
			{
				// ignored
			}
			
		}
		/// <summary>
		/// If all lines from startLine together are shorter than maxLogSize, they are copied whole.
		/// Otherwise the result is header lines up to half the limit, then the captured lines of
		/// errors named in importantText, then as many of the newest rolling lines as still fit.
		/// </summary>
		public static void FullLogLimited(StringBuilder? sb, int maxLogSize, string? importantText, int startLine = 0)
		{
			sb ??= new StringBuilder();
			string? str = null;
			lock (_log)
			{
				if ( LogLineCountNonLocked < startLine ) return;
				var errors = ExtractErrorInfo(importantText);
				try
				{
					int overallLen = 0;
					// Line lengths are summed without their newlines.
					foreach (var line in EnumerateAllLogLines(startLine))
						overallLen += line.Length;

					if ( overallLen < maxLogSize )
					{

						foreach (var line in EnumerateAllLogLines(startLine))
						{
							// The size check comes before each append, so the last line added can
							// take the builder past maxLogSize.
							if (sb.Length < maxLogSize) sb.AppendLine(line);
						}
					}
					else
					{

						int length = sb.Length;
						// Header lines are added while their running total, counted from the
						// builder's current length, stays within half the limit; for example, a
						// limit of 10000 leaves 5000 characters.
						int mid = maxLogSize / 2;
						foreach ( var line in _logHeader)
						{
							int nlen = length + line.Length;
							if (nlen > mid) break;

							length = nlen;
							sb.AppendLine(line);
						}
						// Captured lines are added only for errors whose recorded start line lies
						// beyond the header.
						foreach ( var errorInfo in errors )
						{
							int n = errorInfo.startLine;
							sb.AppendLine(".........");
							foreach (var line in errorInfo.info)
							{
								if (n > _logHeader.Count)
								{
									sb.AppendLine(line);
								}
							}
							
						}
						sb.AppendLine(".........");
						length = sb.Length;
						int tailPart = Environment.NewLine.Length;
						int logCnt = _log.Count;
						// Walks back from the newest rolling line, counting each line plus a
						// newline, to find the first index whose tail still fits within
						// maxLogSize.
						while ((logCnt > 0) && length<maxLogSize)
						{
							int nlen = length + _log[logCnt - 1].Length + tailPart;
							if (nlen > maxLogSize) break;

							--logCnt;
							length = nlen;
						}

						int overDue = sb.Length;
						// Copies that tail in its original order.
						for (int i = logCnt; i < _log.Count; ++i)
						{
							overDue += _log[i].Length + tailPart; 
							if (overDue >= maxLogSize) overDue = maxLogSize;
							sb.AppendLine(_log[i]);
						}
					}
				}
				catch (Exception ex)
				{
					str = $"FullLog.Exception: startLine {startLine}, err: {ex}";
				}
			}
			if (str != null) Write(str);
		}

		/// <summary>Repeat limits callers pass to WriteOnce(int, ...) by name (10 is WriteOnce's default).</summary>
		public enum Code { WEB_Custom = 10 }

		/// <summary>Levels the Revit plug-in (045) passes to WriteOnce/WarningOnce; a Warning is written as a warning.</summary>
		public enum Lvl { Info, UserInfo, Warning }
		/// <summary>
		/// These shortcuts all apply a limit of 10 writes per format or text.
		/// </summary>
		public static bool WriteOnce(Lvl level, string format, params object[] prms) => WriteWarningOnce(level == Lvl.Warning, 10, format, prms);
		public static bool WarningOnce(Lvl level, string text) => WarningOnce(10, text);
		/// <summary>Warnings the viewer's scene writes once by name, with WarningOnce's default limit.</summary>
		public enum WarningOnceId { SceneBuilder_Raycast_unexpected_nearest_type }
		public static bool WarningOnce(WarningOnceId id, string text) => WarningOnce(10, text);

		public static bool WriteOnce(string format, params object[] prms)
		{
			return WriteOnce(10, format, prms);
		}
		/// <summary>WriteOnce for a message of a level (the Navisworks plug-in's verbose notes).</summary>
		public static bool WriteOnce(LogLevel level, string format, params object[] prms)
		{
			return WriteOnce(10, format, prms);
		}
		public static bool WriteOnce(int n_repeats, string format, params object[] prms)
		{
			return WriteWarningOnce(false, n_repeats, format, prms);
		}

		/// <summary>
		/// n counts every call for a key, while max_n is the limit given on the first call and is
		/// what FlushRepeats compares against.
		/// </summary>
		private  struct RepInfo
		{
			public int n, max_n;
		}
		private static readonly ConcurrentDictionary<String, RepInfo> repeats = new();
		/// <summary>
		/// Counts calls by the format string, not the formatted text, so one format used with
		/// varying arguments shares a single count. With a limit of 10, calls 1 to 9 write
		/// normally, call 10 writes with ' .... ' appended to mark the cutoff, and later calls
		/// write nothing and return false.
		/// </summary>
		private static bool WriteWarningOnce(bool warn, int n_repeats, string format, params object[] prms)
		{
			if (repeats.TryGetValue(format, out var val))
			{
				++val.n;
				repeats[format] = val;
			}
			else
			{
				val.n = 1;
				val.max_n = n_repeats;
				repeats.TryAdd(format, val);
			}

			if (val.n < n_repeats)
			{
				// Without arguments the format is written as plain text, so any braces in it are
				// not read as placeholders.
				if (prms == null || prms.Length == 0) Write(format);
				else Write(format, prms);

				return true;
			}

			if (val.n == n_repeats)
			{
				if (prms == null || prms.Length == 0) Write(format + " .... " );
				else Write(format + " .... ", prms);
				return true;
			}

			return false;
		}
		/// <summary>
		/// Writes a 'key : N repeats' line for each counter that went past its limit, for example
		/// 25 calls against a limit of 10. With no key, every counter is reported and then all are
		/// removed; with a key, that counter is removed only if it was reported.
		/// </summary>
		public static void FlushRepeats(string? key = null)
		{
			if ( key == null )
			{
				foreach ( var record in repeats )
				{
					if ( record.Value.n > record.Value.max_n )
						Write("{0} : {1} repeats", record.Key, record.Value.n);
				}
				repeats.Clear();
			}
			else
			if (repeats.TryGetValue(key, out var val) && val.n > val.max_n)
			{
				Write("{0} : {1} repeats", key, val.n);
				repeats.TryRemove(key, out _);
			}
		}

		public static void ClearRepeats()
		{
			repeats.Clear();
		}

		/// <summary>
		/// Holds distinct warning texts, up to maxWarnings of them, for ShowWarnings; totalWarnings
		/// counts every call, repeats included.
		/// </summary>
		private static readonly ConcurrentDictionary<String, int> warnings = new();
		private const           int                     maxWarnings = 50;
		private static          int totalWarnings;


		public static int NumWarnings
		{
			get
			{
				return warnings.Count;
			}
		}

		/// <summary>
		/// Always writes the text, but records it only while fewer than 50 distinct texts are
		/// stored.
		/// </summary>
		public static void Warning(string text)
		{
			++totalWarnings;
			Write(text);

			if ( warnings.Count < maxWarnings && !warnings.TryGetValue(text, out _) )
			{
				warnings.TryAdd(text, 0);
			}
		}

		/// <summary>
		/// Once 50 distinct texts are stored, this writes nothing, even for a text already stored,
		/// and returns false. Before that point, the text is recorded and written subject to its
		/// per-text repeat limit.
		/// </summary>
		public static bool WarningOnce(int n_repeats, string text)
		{
			++totalWarnings;
			if ( warnings.Count < maxWarnings )
			{
				if ( !warnings.TryGetValue(text, out _) )
					warnings.TryAdd(text, 0);

				return WriteWarningOnce(true, n_repeats, text);
			}

			return false;
		}
		/// <summary>
		/// Does nothing without recorded warnings or when GlobalConfig.ShowWarningInBrowser is off.
		/// Otherwise it writes the distinct texts and the total as a small HTML page to a temporary
		/// .html path, then passes that path to ralveto.Utils.ShellExecute; any failure is
		/// swallowed.
		/// </summary>
		public static void ShowWarnings()
		{

			if (warnings.Count == 0) return;

			if (!GlobalConfig.ShowWarningInBrowser) return;

			try
			{
				var tempFile = Path.ChangeExtension(Path.GetTempFileName(), "html");

				using (var sw = new StreamWriter(tempFile))
				{
					sw.WriteLine("<body>");

					foreach (var pair in warnings)
					{
						sw.WriteLine(pair.Key + "<br>");
					}

					sw.WriteLine("<br>");
					sw.WriteLine("Total warnings : " + totalWarnings + "<br>");
					sw.WriteLine("</body>");
				}

				ralveto.Utils.ShellExecute(tempFile);
			}
			catch
			{
			}
		}

		/// <summary>
		/// errorList maps each error's short message to its count, the log line count before it was
		/// first written, and the lines written meanwhile. ClearErrors copies it into
		/// bugReportErrorList, the only table ExtractErrorInfo searches, so lookups see the errors
		/// as of the last ClearErrors.
		/// </summary>
		private static readonly ConcurrentDictionary<string, ErrorInfo> errorList              = new();
		private static          Dictionary<string, ErrorInfo>           bugReportErrorList     = new();
		private static readonly object                                  bugReportErrorListLocker = new();

		/// <summary>
		/// Also resets the warning set and the warning total.
		/// </summary>
		public static void ClearErrors()
		{
			lock (bugReportErrorListLocker)
			{
				bugReportErrorList = new Dictionary<string, ErrorInfo>(errorList);
			}
			errorList.Clear();
			warnings.Clear();
			totalWarnings = 0;
		}

		public static bool HasErrors
		{
			get
			{
				return errorList.Count > 0;
			}
		}
		
		/// <summary>
		/// Appends an 'Errors:' line, then one line per recorded error such as "'Load' :
		/// System.IO.IOException: disk full : 2". Appends nothing when no errors are recorded.
		/// </summary>
		public static void GetErrorsString(StringBuilder sb)
		{
			if (!HasErrors) return;
			
			sb.AppendLine("Errors:");
			foreach (var error in errorList)
			{
				string text = error.Key;
				int    cnt  = error.Value.count;
				sb.Append(text);
				sb.Append(ERROR_TEXT_DELIM);
				sb.Append(cnt);
				sb.Append(Environment.NewLine);
			}
		}

		/// <summary>
		/// Parses GetErrorsString-style text: the first line is skipped as the 'Errors:' heading,
		/// and each later line is split on ' : ' with its first two parts rejoined as the key. For
		/// "'Load' : System.IO.IOException: disk full : 2", the key is "'Load' :
		/// System.IO.IOException: disk full". Lines with keys not in the snapshot are ignored.
		/// </summary>
		private static List<ErrorInfo> ExtractErrorInfo(string? body)
		{
			string[]         lines  = body!.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
			List<ErrorInfo>  errors = new List<ErrorInfo>();
			string[]         separators = { ERROR_TEXT_DELIM };

			lock (bugReportErrorListLocker)
			{
				for (int i = 1; i < lines.Length; ++i)
				{
					string       line     = lines[i];
					string[]     rec      = line.Split(separators, StringSplitOptions.RemoveEmptyEntries);
					if (rec.Length > 1)
					{
						var key = rec[0] + ERROR_TEXT_DELIM + rec[1];

						if (bugReportErrorList.TryGetValue(key, out ErrorInfo errorInfo))
						{
							errors.Add(errorInfo);
						}
					}
				}
			}

			return errors;
		}

		/// <summary>
		/// count is how often the message was written, startLine the total stored line count just
		/// before its first occurrence, and info the output lines captured at that first
		/// occurrence.
		/// </summary>
		private struct ErrorInfo
		{
			public int          count;
			public int          startLine;
			public List<string> info;
		}

		/// <summary>
		/// Returns 'Type: message', the type name alone when the message is empty, or an empty
		/// string for null.
		/// </summary>
		private static string ExceptionMessage(Exception? e)
		{
			if (e == null) return "";
			string exceptionText = e.Message;
			return ((exceptionText?.Length??0) > 0)? e.GetType() + ": " + exceptionText: e.GetType().ToString();
		}

		/// <summary>
		/// Adds ' ---&gt; ' and the inner exception's full text, then the stack trace on a new
		/// line; an exception that was never thrown has no stack trace.
		/// </summary>
		private static string ExceptionExtString(Exception e)
		{
			string exceptionText = "";
			if (e.InnerException != null)
			{
				exceptionText += " ---> " + e.InnerException;
			}

			string? stackTrace = e.StackTrace;
			if ( stackTrace != null )
			{
				if ( exceptionText.Length != 0 ) exceptionText += Environment.NewLine;
				exceptionText += stackTrace;
			}
			return exceptionText;
		}

		/// <summary>
		/// With an exception, the short form is "'func' : Type: message", and the long form adds
		/// 'ERROR at ' in front plus the inner exception and stack on later lines, which WriteImpl
		/// indents. Without one, both forms carry only the quoted name.
		/// </summary>
		private static (string MsgOnly, string MsgWithStackTrace) PrepareErrorMessage( string funcName, Exception? e )
		{
			string msgOnly, errorButWithStackTrace;
			if ( e != null )
			{
				msgOnly = ExceptionMessage(e);
				msgOnly = "'" + funcName + "' : " + msgOnly;
				var stackTrace = ExceptionExtString(e);
				errorButWithStackTrace = "ERROR at " + msgOnly + Environment.NewLine + stackTrace;
			}
			else
			{
				msgOnly = "'" + funcName + "'";
				errorButWithStackTrace = "ERROR at " + msgOnly;
			}

			return (msgOnly, errorButWithStackTrace);
		}
		/// <summary>
		/// With sendToSentry, the exception and body go to ExceptionSubmit.SendException on a
		/// thread-pool task, so the caller does not wait for it. The message is written either way,
		/// and nothing is added to the error table.
		/// </summary>
		public static void WriteException( string funcName, Exception e, string? body = null, bool sendToSentry = true )
		{
			if ( sendToSentry )
			{
				Task.Run(()=>ExceptionSubmit.SendException(e, body));
			}
			Write(PrepareErrorMessage(funcName, e).MsgWithStackTrace);
		}
		/// <summary>With suppressDuplicates, the same exception text is written once only and not sent (031's grid reading).</summary>
		public static void WriteException(string funcName, Exception e, bool suppressDuplicates)
		{
			// Without suppressDuplicates this is the ordinary WriteException, background send
			// included.
			if (!suppressDuplicates) { WriteException(funcName, e); return; }
			WriteOnce(1, "{0}", PrepareErrorMessage(funcName, e).MsgWithStackTrace);
		}
		/// <summary>
		/// While fewer than 100 distinct errors are recorded, CollectLine is attached to
		/// writeLogEvent during the write, so every output line in that window lands in the error's
		/// info, other threads' lines included. The finally detaches it even if writing throws,
		/// then increments the count for the short message. From 100 distinct errors on, the
		/// message is still written but nothing is recorded.
		/// </summary>
		public static void WriteError(string funcName, Exception e = null)
		{

			int          numClearLogLines = LogLineCountLocked;
			bool skipWholeLogging = errorList.Count >= 100;

			List<string>? infoDuringException = null;

			void CollectLine(string str)
			{
				infoDuringException!.Add(str);
			};
			if ( !skipWholeLogging )
			{
				infoDuringException = new List<string>();
				writeLogEvent += CollectLine;
			}

			string? msgOnly = null;
			try
			{
				var tuple = PrepareErrorMessage(funcName, e);
				msgOnly = tuple.MsgOnly;
				Write(tuple.MsgWithStackTrace);
			}
			finally
			{
				if (!skipWholeLogging)
				{
					writeLogEvent -= CollectLine;
					if ( !errorList.TryGetValue(msgOnly!, out var copy ) )
						copy = new ErrorInfo { info = infoDuringException!, startLine = numClearLogLines };
					++copy.count;
					errorList[msgOnly!] = copy;
				}
			}

			infoDuringException = null;
		}

		/// <summary>
		/// Switches the global Enabled flag, which affects every thread. Dispose always sets it
		/// back to true, so with nested scopes the first one to end re-enables logging.
		/// </summary>
		private class LogDisabler : IDisposable
		{
			public LogDisabler()
			{
				Enabled = false;
			}

			public void Dispose()
			{
				Enabled = true;
			}
		}

		/// <summary>
		/// Has no body, and outside DEBUG builds the calls to it are removed.
		/// </summary>
		[Conditional( "DEBUG" )]
		public static void DebugLockCurrentThread( bool _lock = true ) {}

		public static IDisposable DisableInScope()
		{
			return new LogDisabler();
		}

		/// <summary>
		/// Without a label, the trace starts at this method. With one, the label comes first and
		/// this method's frame is skipped, and the '\n' turns the trace into continuation lines in
		/// WriteImpl.
		/// </summary>
		public static void StackTrace(string? label = "")
		{
			Write( string.IsNullOrEmpty(label) 
				? new StackTrace(fNeedFileInfo: true).ToString() 
				: label + ":\n" + new StackTrace(1, fNeedFileInfo: true)?.ToString() );
		}
		/// <summary>
		/// Writes the exception's full ToString text, inner exceptions and stack included, without
		/// touching the error table.
		/// </summary>
		public static void Write( Exception exception )
		{
			Write( exception.ToString() );
		}
	}
}
