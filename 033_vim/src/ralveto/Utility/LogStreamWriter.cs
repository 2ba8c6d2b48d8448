/*
 * Appends lines to a log file that is opened on the first write and closed again after half a
 * second with no writes, so the file stays open only during bursts of logging. One lock serializes
 * writes, flushes and the timed close.
 */
using System;
using System.IO;
using System.Threading;

namespace ralveto.Utility
{
    internal class LogStreamWriter : IDisposable
    {
        private readonly string _path;
        private StreamWriter _writer;
        private CancellationTokenSource _cts;
        private readonly TimeSpan _maxOpenTime = TimeSpan.FromSeconds(0.5);
        private readonly object _locker = new object();

        public LogStreamWriter(string logPath)
        {
            _path = logPath;
        }

        public void Flush()
        {
            lock (_locker)
            {
                _writer?.Flush();
            }
        }

        public void WriteLine(string s)
        {
            lock (_locker)
            {
                if (_writer == null)
                    _writer = OpenFile(_path);

                _writer.WriteLine(s);

                if (_cts == null)
                {
                    _cts = new CancellationTokenSource();
                    _cts.Token.Register(Close);
                }

                // Each write restarts the countdown. When it expires, the token callback
                // registered above runs Close on another thread, which disposes this source so the
                // next write creates a new one.
                _cts.CancelAfter(_maxOpenTime);
            }
        }

        public void Close()
        {
            lock (_locker)
            {
                _writer?.Close();
                _writer = null;
                _cts?.Dispose();
                _cts = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~LogStreamWriter()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
	    {
		   Close();
        }

        private static StreamWriter OpenFile(string path)
        {
            var writer = File.AppendText(path);
            // Each WriteLine reaches the file at once, without waiting for Close.
            writer.AutoFlush = true;
            return writer;
        }
    }
}
