// Written from its callers: no file of the tree holds QuavoBex.LinkTcp. The Windows viewer's
// Ipad2WindowsLink serves the tablet app over it on port 21012: a TCP server taking one peer at a
// time, messages framed as 005's LinkDevice frames them on the other side (worker id, then length,
// four bytes each, low byte first; the length's top bit is not part of it).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace QuavoBex
{
    public class LinkTcp : Link
    {
        private TcpListener listener;
        private volatile TcpClient client;
        private readonly object sendLock = new object();

        public bool IsStarted => listener != null;

        public override bool IsConnected => client != null;

        public void StartServer(IPEndPoint endPoint)
        {
            var l = new TcpListener(endPoint);
            l.Start();
            listener = l;
            new Thread(() => serve(l)) { IsBackground = true, Name = "LinkTcp" }.Start();
        }

        private void serve(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                try
                {
                    c = l.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                client = c;
                amazon.lib.Log.Write("LinkTcp: connected {0}", c.Client.RemoteEndPoint);
                OnConnected();
                try
                {
                    var stream = c.GetStream();
                    var hdr = new byte[8];
                    while (readBuffer(stream, hdr))
                    {
                        int id = toInt(hdr, 0);
                        var msg = new byte[toInt(hdr, 4) & 0x7FFFFFFF];
                        if (!readBuffer(stream, msg))
                            break;
                        OnMessage(id, msg);
                    }
                }
                catch (Exception e)
                {
                    amazon.lib.Log.Write("LinkTcp: {0}", e.Message);
                }
                client = null;
                c.Close();
                amazon.lib.Log.Write("LinkTcp: disconnected");
                OnDisconnected();
            }
        }

        private static int toInt(byte[] b, int at)
        {
            return b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24);
        }

        private static bool readBuffer(Stream stream, byte[] buf)
        {
            for (int got = 0, n; got < buf.Length; got += n)
            {
                n = stream.Read(buf, got, buf.Length - got);
                if (n <= 0)
                    return false;
            }
            return true;
        }

        public override void Post(int id, byte[] msg)
        {
            var c = client;
            if (c == null)
                return;
            int sz = msg?.Length ?? 0;
            var hdr = new byte[8];
            for (int i = 0; i < 4; i++)
            {
                hdr[i] = (byte)(id >> (8 * i));
                hdr[4 + i] = (byte)(sz >> (8 * i));
            }
            try
            {
                lock (sendLock)
                {
                    var stream = c.GetStream();
                    stream.Write(hdr, 0, hdr.Length);
                    if (sz != 0)
                        stream.Write(msg, 0, sz);
                }
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write("LinkTcp send error: {0}", e.Message);
                c.Close(); // the reading side sees it and reports the disconnect
            }
        }

        public override void Stop()
        {
            listener?.Stop();
            listener = null;
            client?.Close();
        }
    }
}
