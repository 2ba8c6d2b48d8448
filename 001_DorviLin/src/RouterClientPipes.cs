// Written for the build: the kernel32 calls (CreateFile / ReadFile / WriteFile / CloseHandle) and
// the registry read that the app-side RouterClient makes through ralveto.Utils. No file of the tree
// holds them. Pipe names of the form \\.\pipe\NAME open a managed named-pipe client, so the link to
// the hub's RouterServer (System.IO.Pipes) works on Windows and under Mono alike; the returned
// handle is a key into a table of open pipes. The registry read goes through Microsoft.Win32.Registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using Microsoft.Win32;

namespace ralveto
{
    public static partial class Utils
    {
        public static readonly UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
        public static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);

        /// <summary>
        /// A string value of a registry key, or null when the key or value is missing.
        /// </summary>
        public static string RegGetString(UIntPtr hKey, string subKey, string valueName)
        {
            try
            {
                var root = hKey == HKEY_LOCAL_MACHINE ? Registry.LocalMachine : Registry.CurrentUser;
                using (var key = root.OpenSubKey(subKey))
                    return key?.GetValue(valueName) as string;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private const uint GENERIC_READ_ACCESS = 0x80000000;
        private const uint GENERIC_WRITE_ACCESS = 0x40000000;
        private const string PipePrefix = @"\\.\pipe\";
        private static readonly Dictionary<long, PipeStream> openPipes = new Dictionary<long, PipeStream>();
        private static long nextPipeHandle = 0x1000;

        /// <summary>
        /// Opens an existing named pipe; returns -1 (INVALID_HANDLE_VALUE) when it can't.
        /// </summary>
        public static IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile)
        {
            if (fileName == null || !fileName.StartsWith(PipePrefix, StringComparison.OrdinalIgnoreCase))
                return new IntPtr(-1);
            var direction = (desiredAccess & GENERIC_READ_ACCESS) != 0
                ? ((desiredAccess & GENERIC_WRITE_ACCESS) != 0 ? PipeDirection.InOut : PipeDirection.In)
                : PipeDirection.Out;
            var pipe = new NamedPipeClientStream(".", fileName.Substring(PipePrefix.Length), direction);
            try
            {
                // OPEN_EXISTING: a pipe that no server offers fails at once (a short wait covers a
                // server between two instances).
                pipe.Connect(50);
            }
            catch (Exception)
            {
                pipe.Dispose();
                return new IntPtr(-1);
            }
            lock (openPipes)
            {
                var handle = nextPipeHandle++;
                openPipes.Add(handle, pipe);
                return new IntPtr(handle);
            }
        }

        private static PipeStream pipeOf(IntPtr handle)
        {
            lock (openPipes)
                return openPipes.TryGetValue(handle.ToInt64(), out var pipe) ? pipe : null;
        }

        public static bool ReadFile(IntPtr handle, byte[] buffer, uint numberOfBytesToRead, ref uint numberOfBytesRead, IntPtr overlapped)
        {
            numberOfBytesRead = 0;
            var pipe = pipeOf(handle);
            if (pipe == null) return false;
            try
            {
                numberOfBytesRead = (uint)pipe.Read(buffer, 0, (int)numberOfBytesToRead);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool WriteFile(IntPtr handle, byte[] buffer, uint numberOfBytesToWrite, ref uint numberOfBytesWritten, IntPtr overlapped)
        {
            numberOfBytesWritten = 0;
            var pipe = pipeOf(handle);
            if (pipe == null) return false;
            try
            {
                pipe.Write(buffer, 0, (int)numberOfBytesToWrite);
                pipe.Flush();
                numberOfBytesWritten = numberOfBytesToWrite;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool CloseHandle(IntPtr handle)
        {
            PipeStream pipe;
            lock (openPipes)
            {
                if (!openPipes.TryGetValue(handle.ToInt64(), out pipe)) return false;
                openPipes.Remove(handle.ToInt64());
            }
            pipe.Dispose();
            return true;
        }
    }
}
