/*
 * Connects this process to a local router service over Windows named pipes and exchanges framed
 * messages with it. A handshake on the base pipe returns a suffix that names a dedicated pair of
 * pipes. write sends frames on one of them, and a background thread reads the other, raising
 * OnInputMsg for each frame until a read fails; it then closes both handles and raises
 * OnDisconnect. StartConnectToDorviLinOrStartNew connects on its own thread, may launch the
 * service executable found in the registry, and reports the outcome through a callback. Stop, the
 * reader thread and a successful connect coordinate through the connected and connecting flags
 * under _locker.
 */
using amazon.lib;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using ralveto;

namespace DorviLin
{
    public class RouterClient : Router
    {
        /// <summary>
        /// Win32 CreateFile access and disposition values used to open the client ends of the
        /// pipes.
        /// </summary>
        const uint GENERIC_READ = 0x80000000;
        const uint GENERIC_WRITE = 0x40000000;
        const uint OPEN_EXISTING = 3;

        /// <summary>
        /// pipe_in is the read handle used by read, and it briefly holds the handshake handle;
        /// pipe_out is the write handle; IntPtr.Zero means not open.
        /// </summary>
        IntPtr pipe_in = IntPtr.Zero;
        IntPtr pipe_out = IntPtr.Zero;

        public event Action<Msg> OnInputMsg;

        /// <summary>
        /// Checks the current-user hive first and then the local-machine hive, and strips
        /// surrounding quotes, so a stored "\"C:\Svc\run.exe\"" becomes C:\Svc\run.exe. A missing
        /// value comes back null or empty, and the caller treats both the same way.
        /// </summary>
        public static string getServiceLocation()
        {
            // attempt to read value from registry
            string path = Utils.RegGetString(Utils.HKEY_CURRENT_USER, "Software\\Evvirel SA\\Beldelin\\Service", "Location");

            if (string.IsNullOrEmpty(path))
            {
                path = Utils.RegGetString(Utils.HKEY_LOCAL_MACHINE, "Software\\Evvirel SA\\Beldelin\\Service", "Location");
            }

            string location = path?.Trim('"');

            return location;
        }

        Thread _pipeDorviLin = null;

        readonly object _locker = new object();
        bool connected = false;
        bool connecting = false;

        /// <summary>
        /// Handler exceptions are caught here; otherwise they would reach the reader thread's catch
        /// and end its loop.
        /// </summary>
        void onInputMsg(Msg msg)
        {
            if (OnInputMsg != null)
            {
                try
                {
                    OnInputMsg(msg);
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                }
            }
        }

        public event Action OnDisconnect;

        /// <summary>
        /// Called from the reader thread's cleanup and from Stop; handler exceptions are logged and
        /// swallowed.
        /// </summary>
        void onDisconnect()
        {
            Log.Write("RouterClient: Peer disconnected.");

            if (OnDisconnect != null)
            {
                try
                {
                    OnDisconnect();
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                }
            }
        }

        public bool IsConnected => connected;

        /// <summary>
        /// Frame layout: one byte each for type, peer_id, src_peer_id and dest_peer_id (low 8 bits
        /// only), then the body length as 4 little-endian bytes with bit 31 cleared, then the body.
        /// A 300-byte body gives the length bytes 0x2C, 0x01, 0, 0. A null buf is sent as length 0
        /// with no body. Only write calls this, under _locker, so frames from different threads do
        /// not interleave.
        /// </summary>
        bool _write(Msg msg)
        {
            try
            {
                int len = 0;
                if (msg.buf != null)
                    len = msg.buf.Length;
                byte[] hdr = new byte[8];
                hdr[0] = (byte)((int)msg.type & 0xff);
                hdr[1] = (byte)((int)msg.peer_id & 0xff);
                hdr[2] = (byte)((int)msg.src_peer_id & 0xff);
                hdr[3] = (byte)((int)msg.dest_peer_id & 0xff);
                hdr[4] = (byte)(len & 0xff);
                hdr[5] = (byte)((len >> 8) & 0xff);
                hdr[6] = (byte)((len >> 16) & 0xff);
                hdr[7] = (byte)((len >> 24) & 0x7f);
                uint sz = 0;
                if (!Utils.WriteFile(pipe_out, hdr, (uint)hdr.Length, ref sz, IntPtr.Zero))
                    return false;
                if (len != 0)
                {
                    if (!Utils.WriteFile(pipe_out, msg.buf, (uint)len, ref sz, IntPtr.Zero))
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Loops until buf is full because a pipe read may return fewer bytes than requested. Each
        /// chunk lands in a scratch buffer and is copied to the current offset. A failed read, or
        /// one that returns zero bytes, returns false.
        /// </summary>
        bool _readFile(byte[] buf)
        {
            byte[] obuf = new byte[buf.Length];
            int read = 0;
            int sz = buf.Length;
            while (read < sz)
            {
                int sz2 = sz - read;
                uint obufRead = 0;
                if (!Utils.ReadFile(pipe_in, obuf, (uint)sz2, ref obufRead, IntPtr.Zero))
                    return false;
                if (obufRead == 0)
                    return false;

                Array.Copy(obuf, 0, buf, read, (int)obufRead);
                read += (int)obufRead;
            }

            return true;
        }

        /// <summary>
        /// Reads the 8-byte header, decodes it with the same layout _write uses, and then reads
        /// exactly len body bytes. Any failure returns false, which ends the reader thread's loop.
        /// </summary>
        bool read(ref Msg msg)
        {
            try
            {
                msg.buf = new byte[8];
                if (!_readFile(msg.buf))
                    return false;
                // The header buffer is replaced by the body, so an empty body leaves an empty
                // buf.
                msg.type = msg.buf[0];
                msg.peer_id = (int)msg.buf[1] & 0xff;
                msg.src_peer_id = (int)msg.buf[2] & 0xff;
                msg.dest_peer_id = (int)msg.buf[3] & 0xff;
                int len = (int)(((uint)msg.buf[4]) & 0xff);
                len |= (int)((((uint)msg.buf[5]) << 8) & 0xff00);
                len |= (int)((((uint)msg.buf[6]) << 16) & 0xff0000);
                // Masking out bit 31 keeps len non-negative, so the new byte array below is never
                // asked for a negative size.
                len |= (int)((((uint)msg.buf[7]) << 24) & 0x7f000000);

                msg.buf = new byte[len];
                if (len != 0)
                {
                    if (!_readFile(msg.buf))
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns false without writing when no output pipe is open, such as before a connect or
        /// after close.
        /// </summary>
        public bool write(Msg msg)
        {
            lock (_locker)
            {
                if (pipe_out != IntPtr.Zero)
                    return _write(msg);
                return false;
            }
        }

        /// <summary>
        /// Runs until read fails or pipe_in is zero. The finally block resets connected, closes
        /// both handles, clears the thread field and raises OnDisconnect, so a dropped connection
        /// is reported from here.
        /// </summary>
        void communicationThreadWork()
        {
            try
            {
                while (true)
                {
                    if (pipe_in != IntPtr.Zero)
                    {
                        Msg msg = new Msg();
                        if (read(ref msg))
                        {
                            onInputMsg(msg);
                            continue;
                        }
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
            finally
            {
                lock (_locker)
                {
                    connected = false;
                    close();
                    _pipeDorviLin = null;
                }
                onDisconnect();
            }
        }

        /// <summary>
        /// Each field is cleared before its handle is closed, so later code sees IntPtr.Zero
        /// instead of a closed handle. CloseHandle errors are ignored, and the local variable is
        /// reused for the input handle.
        /// </summary>
        void close()
        {
            IntPtr _pipe_out = pipe_out;
            if (_pipe_out != IntPtr.Zero)
            {
                pipe_out = IntPtr.Zero;
                try
                {
                    Utils.CloseHandle(_pipe_out);
                }
                catch
                {
                }
            }
            _pipe_out = pipe_in;
            if (_pipe_out != IntPtr.Zero)
            {
                pipe_in = IntPtr.Zero;
                try
                {
                    Utils.CloseHandle(_pipe_out);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Handshake: open the base pipe, write one byte, and read one frame whose body is an ASCII
        /// suffix. Then close the base pipe and open PIPE_NAME+"in"+suffix for writing and
        /// PIPE_NAME+"out"+suffix for reading; a suffix "7" opens ...in7 and ...out7. On success it
        /// sets connected and starts a new reader thread.
        /// </summary>
        bool TryConnectToDorviLin(int millisecondsTimeout)
        {
            // An existing connection is closed before reconnecting.
            if (connected)
            {
                connected = false;
                stop();
            }

            try
            {
                string name = @"\\.\pipe\" + PIPE_NAME;
                IntPtr hPipeIn = Utils.CreateFile(name, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                // CreateFile reports failure as INVALID_HANDLE_VALUE (-1). One retry follows after
                // the given delay, so opening waits about millisecondsTimeout at most before
                // giving up.
                if (hPipeIn.ToInt32() == -1)
                {
                    Thread.Sleep(millisecondsTimeout);
                    hPipeIn = Utils.CreateFile(name, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                    if (hPipeIn.ToInt32() == -1)
                    {
                        return false;
                    }
                }
                uint sz = 0;
                byte[] obuf = new byte[1];
                if (!Utils.WriteFile(hPipeIn, obuf, (uint)obuf.Length, ref sz, IntPtr.Zero))
                {
                    return false;
                }
                // The handshake handle is placed in pipe_in only because read takes its handle
                // from that field.
                pipe_in = hPipeIn;
                Msg msg = new Msg();
                string pipe_name = null;
                if (read(ref msg))
                {
                    using (StreamReader sr = new StreamReader(new MemoryStream(msg.buf), Encoding.ASCII))
                    {
                        pipe_name = sr.ReadToEnd();
                    }
                }
                else
                {
                    return false;
                }
                // The handshake handle is closed and dropped from the field here.
                pipe_in = IntPtr.Zero;
                Utils.CloseHandle(hPipeIn);
                // The "in" pipe becomes pipe_out, the write side, and the "out" pipe becomes
                // pipe_in, the read side.
                name = @"\\.\pipe\" + PIPE_NAME + "in" + pipe_name;
                hPipeIn = Utils.CreateFile(name, GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                if (hPipeIn.ToInt32() == -1)
                {
                    return false;
                }
                pipe_out = hPipeIn;
                name = @"\\.\pipe\" + PIPE_NAME + "out" + pipe_name;
                hPipeIn = Utils.CreateFile(name, GENERIC_READ, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                if (hPipeIn.ToInt32() == -1)
                {
                    return false;
                }
                pipe_in = hPipeIn;
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as failure, with both fields reset to zero.
                Log.Write(ex.ToString());
                pipe_in = IntPtr.Zero;
                pipe_out = IntPtr.Zero;
                return false;
            }

            connected = true;
            // A background thread, so it never keeps the process alive.
            _pipeDorviLin = new Thread(communicationThreadWork) { IsBackground = true };
            _pipeDorviLin.Start();
            Log.Write("RouterClient: Peer connected.");
            return true;
        }

        void stop()
        {
            close();
            _pipeDorviLin = null;
        }

        /// <summary>
        /// Clears connecting so a pending connect gives up, and only when connected closes the
        /// pipes. OnDisconnect is raised outside the lock.
        /// </summary>
        public void Stop()
        {
            lock (_locker)
            {
                connecting = false;
                if (!connected)
                    return;
                connected = false;
                stop();
            }

            onDisconnect();
        }


        /// <summary>
        /// Error is empty on success and holds one of the ServiceError strings set in
        /// ConnectToDorviLinOrStartNew on failure.
        /// </summary>
        public record ConnectionResult(bool Connected, string Error);

        /// <summary>
        /// Returns at once, and onConnected runs later on a background thread. Timeouts below 1
        /// second become 1, and Router._PIPE_NAME is reset to null before the attempt.
        /// </summary>
        public void StartConnectToDorviLinOrStartNew(int timeoutSec, bool tryStartService, Action<ConnectionResult> onConnected)
        {
            Router._PIPE_NAME = null;
            if (timeoutSec < 1)
                timeoutSec = 1;

            connecting = true;
            Thread connect = new Thread(() => ConnectToDorviLinOrStartNew(timeoutSec, tryStartService, onConnected)) { IsBackground = true };
            connect.Start();
        }

        /// <summary>
        /// Tries once with a 10 ms retry delay. If that fails and starting is allowed, it launches
        /// the service executable with the argument "info" and polls about every 100 ms.
        /// </summary>
        void ConnectToDorviLinOrStartNew(int timeoutSec, bool tryStartService, Action<ConnectionResult> onConnected)
        {
            if (TryConnectToDorviLin(10))
            {
                lock (_locker)
                {
                    // Stop may have cleared connecting in the meantime; then the fresh pipes are
                    // closed and no callback is made.
                    if (connecting)
                    {
                        connecting = false;
                        onConnected(new ConnectionResult(true, string.Empty));
                    }
                    else
                    {
                        close();
                    }
                    return;
                }
            }

            if (!tryStartService)
            {
                connecting = false;
                onConnected(new ConnectionResult(false, "ServiceError.NotConnected"));
                return;
            }

            string filename = getServiceLocation();
            if (string.IsNullOrEmpty(filename))
            {
                Log.Write("RouterClient: Unknown Service Location");
                connecting = false;
                onConnected(new ConnectionResult(false, "ServiceError.LocationNotFound"));
                return;
            }

            Process p;
            try
            {
                p = Process.Start(filename, "info") ?? throw new Exception("Process.Start returned null");
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                connecting = false;
                onConnected(new ConnectionResult(false, "ServiceError.StartupError"));
                return;
            }

            // Number of attempts: timeoutSec = 5 gives 5 * 1000 / 100 = 50. Each failed attempt
            // sleeps 100 ms before its retry, so the total wait is roughly timeoutSec seconds.
            int iteration = timeoutSec * 1000 / 100;
            for (int i = 0; i < iteration; ++i)
            {
                // After Stop clears connecting, no more attempts are made; the remaining
                // iterations pass without sleeping and end in the timeout result.
                if (connecting && TryConnectToDorviLin(100))
                {
                    lock (_locker)
                    {
                        if (connecting)
                        {
                            connecting = false;
                            onConnected(new ConnectionResult(true, string.Empty));
                        }
                        else
                        {
                            close();
                        }
                    }
                    return;
                }

                // If the launched process exits before a connection is made, the wait stops with
                // EndedPermaturely.
                if (p.HasExited)
                {
                    Log.Write("RouterClient: DorviLin ended prematurely");
                    connecting = false;
                    onConnected(new ConnectionResult(false, "ServiceError.EndedPermaturely"));
                    return;
                }
            }

            Log.Write("RouterClient: Timeout connection to Service");
            connecting = false;
            onConnected(new ConnectionResult(false, "ServiceError.ConnectionTimeout"));
        }
    }
}
