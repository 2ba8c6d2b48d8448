/*
 * Routes framed messages between local processes over named pipes. A background listener on
 * PIPE_NAME admits a client only when the user it impersonates matches the service's user and
 * enable_connect is set. It then creates a Peer in a free slot of the 256-entry peers array with
 * its own in/out pipe pair and answers with that pair's pipe_id. Each Peer's reader thread hands
 * incoming frames to inputMsg, which forwards them to one or all peers and raises OnInputMsg; on
 * exit the reader frees its slot through endClient. Slot 0 holds the in-process master peer from
 * Start, and lock(this) guards slot changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace DorviLin
{
  public class RouterServer : Router
  {
    /// <summary>
    /// Created once with a single allowed instance and never closed by Stop; if another process
    /// already holds the name, Start fails and reports the error.
    /// </summary>
    NamedPipeServerStream pipe_singleton;
    NamedPipeServerStream pipe_next_client;
    /// <summary>
    /// Indexed by the byte peer ID, so 256 slots; slot 0 holds the in-process master peer while
    /// running, and clients take any other free slot.
    /// </summary>
    public Peer[] peers = new Peer[256];
    private Thread thread;
    /// <summary>
    /// Next pipe_id; it only grows, so each admitted client in this process gets distinct pipe
    /// names.
    /// </summary>
    private int counter;
    private bool run;
    public bool enable_connect = true;
    /// <summary>
    /// Start point of the free-slot search, advanced on every probe so new peers rotate through the
    /// slots.
    /// </summary>
    private int next_peer_id;

    #region events

    public event Action<Peer, Msg> OnInputMsg;
    public event Action<Peer> OnDisconnect;
    #endregion

    #region pipe_client

    /// <summary>
    /// Reads one frame: an 8-byte header (type, peer_id, src_peer_id, dest_peer_id, then a
    /// little-endian length whose top bit is masked off) and, when the length is non-zero, a body
    /// of exactly that many bytes. Example: length bytes 05 01 00 00 give 5 + 256 = 261. With
    /// length 0, msg.buf keeps the 8 header bytes. Any error or short header returns false, which
    /// ends the peer's loop.
    /// </summary>
    static bool read(PipeStream pipe, ref Msg msg)
    {
      try
      {
        msg.buf = new byte[8];
        int r = pipe.Read(msg.buf, 0, 8);
        if (r != 8)
          return false;
        msg.type = msg.buf[0];
        msg.peer_id = msg.buf[1];
        msg.src_peer_id = msg.buf[2];
        msg.dest_peer_id = msg.buf[3];
        int len = msg.buf[4] & 0xff;
        len |= (((int)msg.buf[5]) << 8) & 0xff00;
        len |= (((int)msg.buf[6]) << 16) & 0xff0000;
        len |= (((int)msg.buf[7]) << 24) & 0x7f000000;
        if (len != 0)
        {
          msg.buf = new byte[len];
          int offset = 0;
          // Pipe reads may return fewer bytes than asked, so this loops until the body is full; a
          // read of 0 or less means the other end closed.
          while (offset < len)
          {
            var n = len - offset;
            r = pipe.Read(msg.buf, offset, n);
            offset += r;
            if (r <= 0)
              return false;
          }
        }
        return true;
      }
      catch (Exception ex) { SLog.Error("{0}", ex.ToString()); }
      return false;
    }
    /// <summary>
    /// Writes the same layout that read expects, with length 0 when buf is null; header and body
    /// are two separate writes, and Peer._write holds its lock around both.
    /// </summary>
    static bool write(PipeStream pipe, Msg msg)
    {
      try
      {
        int len = 0;
        if (msg.buf != null)
          len = msg.buf.Length;
        byte[] header = new byte[8];
        header[0] = (byte)(msg.type & 0xff);
        header[1] = (byte)(msg.peer_id & 0xff);
        header[2] = (byte)(msg.src_peer_id & 0xff);
        header[3] = (byte)(msg.dest_peer_id & 0xff);
        header[4] = (byte)(len & 0xff);
        header[5] = (byte)((len >> 8) & 0xff);
        header[6] = (byte)((len >> 16) & 0xff);
        header[7] = (byte)((len >> 24) & 0x7f);
        pipe.Write(header, 0, header.Length);
        if (len != 0)
          pipe.Write(msg.buf, 0, len);
        return true;
      }
      catch (Exception ex) { SLog.Error("{0}", ex.ToString()); }
      return false;
    }
    /// <summary>
    /// Routes one frame from a client, first replacing its source with the sender's slot. With bit
    /// 0x80 set the frame is directed: dest 0 raises OnInputMsg only, and dest 1 to 255 goes to
    /// that connected peer and raises nothing. Otherwise bit 0x40 sends it to every other client
    /// slot and a clear bit to the one dest peer, and OnInputMsg is raised in both cases. Slot 0
    /// never gets _write from here.
    /// </summary>
    void inputMsg(Peer peer, Msg msg)
    {
      msg.src_peer_id = peer.ID;
      if ((msg.type & 0x80) != 0)
      {
        var peer_id = msg.dest_peer_id;
        if (peer_id == 0)
        {// to server
          if (OnInputMsg != null) try { OnInputMsg(peer, msg); } catch (Exception ex) { SLog.Error("{0}", ex.ToString()); }
        }
        else if (peer_id > 0 && peer_id < peers.Length)
        {
          int ID = peer_id;
          var p = peers[ID];
          if (p != null && p.connected)
            p._write(msg);
        }
      }
      else
      {
        if ((msg.type & 0x40) != 0)
        {// to all
          // Broadcast starts at slot 1 and skips the sender; unlike the single-target paths it
          // does not check connected, leaving each peer's _write to check its out pipe.
          for (int i = 1; i < peers.Length; ++i)
          {
            if (i != peer.ID && peers[i] != null)
              peers[i]._write(msg);
          }
        }
        else
        {// to one
          var peer_id = msg.dest_peer_id;
          if (peer_id > 0 && peer_id < peers.Length)
          {
            int ID = peer_id;
            var p = peers[ID];
            if (p != null && p.connected)
              p._write(msg);
          }
        }
        if (OnInputMsg != null) try { OnInputMsg(peer, msg); } catch (Exception ex) { SLog.Error("{0}", ex.ToString()); }
      }
    }
    #endregion
    #region main_side

    /// <summary>
    /// One client connection: an inbound and an outbound pipe named by pipe_id, and a reader thread
    /// that runs until a read fails.
    /// </summary>
    public class Peer
    {
      public AppServer app;
      public byte ID;
      public bool connected;
      RouterServer THIS;
      NamedPipeServerStream pipe_in;
      NamedPipeServerStream pipe_out;
      public int pipe_id;

      /// <summary>
      /// Locks the peer so two threads writing to the same client cannot interleave header and
      /// body; returns false once the out pipe is closed or not yet connected.
      /// </summary>
      public virtual bool _write(Msg msg)
      {
        lock (this)
        {
          var p = pipe_out;
          if (p != null && p.IsConnected)
          {
            return RouterServer.write(pipe_out, msg);
          }
        }
        return false;
      }
      /// <summary>
      /// Server-originated send: marks the source as 0 and refuses while connected is false.
      /// </summary>
      public bool write(Msg msg)
      {
        if (!connected) return false;
        msg.src_peer_id = 0; // server
        return _write(msg);
      }
      Thread thread;
      /// <summary>
      /// Blocks until the client opens the in pipe and then the out pipe, only then sets connected,
      /// and passes each frame to inputMsg until a read fails. The finally closes both pipes under
      /// the peer's lock and then frees the slot through endClient.
      /// </summary>
      void run()
      {
        try
        {
          pipe_in.WaitForConnection();
          pipe_out.WaitForConnection();
          connected = true;
          while (true)
          {
            var pipe = pipe_in;
            if (pipe == null || !pipe.IsConnected)
              break;

            Msg msg = new Msg();
            if (!RouterServer.read(pipe, ref msg))
              break;
            THIS.inputMsg(this, msg);
          }
        }
        catch (Exception ex) { SLog.Error("{0}", ex.ToString()); }
        finally
        {
          lock (this)
          {
            thread = null;
            close();
          }
          THIS.endClient(ID);
        }
      }
      /// <summary>
      /// Each pipe allows one instance, with 102400-byte buffers and the name PIPE_NAME plus in or
      /// out plus pipe_id; the reader is a background thread so it does not keep the process alive.
      /// </summary>
      public virtual void start()
      {
        var SA = new PipeSecurity();
        // The service's own user only; WindowsIdentity.User is Windows-only, and elsewhere the pipes get no ACL.
        if (PipePlatform.IsWindows)
          SA.SetAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        pipe_in = new NamedPipeServerStream($"{PIPE_NAME}in{pipe_id}", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 102400, 102400, PipePlatform.Acl(SA));
        pipe_out = new NamedPipeServerStream($"{PIPE_NAME}out{pipe_id}", PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 102400, 102400, PipePlatform.Acl(SA));
        thread = new Thread(run);
        thread.IsBackground = true;
        thread.Start();
      }

      /// <summary>
      /// Clears connected and nulls each field before closing it, so _write and the read loop see
      /// null instead of a closed stream; close errors are swallowed.
      /// </summary>
      private void close()
      {
        connected = false;
        var p = pipe_out;
        if (p != null)
        {
          pipe_out = null;
          try
          {
            p.Close();
          }
          catch { }
        }
        p = pipe_in;
        if (p != null)
        {
          pipe_in = null;
          try
          {
            p.Close();
          }
          catch { }
        }
      }

      /// <summary>
      /// Closes the pipes under the lock; a run thread still blocked on them then leaves its loop
      /// and goes through endClient.
      /// </summary>
      public virtual void abort()
      {
        lock (this)
        {
          thread = null;
          close();
        }
      }

      public Peer(RouterServer THIS, int pipe_id, byte ID)
      {
        this.THIS = THIS;
        this.pipe_id = pipe_id;
        this.ID = ID;
      }
    }
    /// <summary>
    /// Clears the slot and raises OnDisconnect only if it still held a peer, so slots already
    /// emptied by Stop produce no event.
    /// </summary>
    private void endClient(byte id)
    {
      Peer peer = peers[id];
      lock (this)
      {
        peers[id] = null;
      }
      if (peer == null)
        return;
      if (OnDisconnect != null) try { OnDisconnect(peer); } catch (Exception ex) { SLog.Error("{0}", ex.ToString()); }
      SLog.Write("Peer disconnected. pipe: {0}, indx: {1}", peer.pipe_id, peer.ID);
    }

    /// <summary>
    /// Probes at most 256 slots starting from next_peer_id modulo 256 and starts a peer in the
    /// first empty one. Example: next_peer_id 255 probes 255, then 0 (held by the master peer),
    /// then 1. When all slots are taken, no peer is created.
    /// </summary>
    private void nextClient(int pipe_id)
    {
      lock (this)
      {
        for (int i = 0; i < peers.Length; ++i)
        {
          int ID = (next_peer_id++) % peers.Length;
          Peer peer = peers[ID];
          if (peer == null)
          {
            peer = new Peer(this, pipe_id, (byte)ID);
            peers[ID] = peer;
            peer.start();
            SLog.Write("Peer connected. pipe: {0}, indx: {1}", pipe_id, ID);
            return;
          }
        }
      }
    }

    private void waitClient()
    {
      // Read on the calling thread, so each client's impersonated user is compared against the
      // service's own user.
      string host_user = PipePlatform.CurrentUser();
      thread = new Thread(() =>
      {
        try
        {
          var SA = new PipeSecurity();
          // Any authenticated user may open the listener; the user match below decides admission.
          SA.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));

          // One listener stream is reused: after each handshake it is disconnected and waits for
          // the next client.
          pipe_next_client = new NamedPipeServerStream(PIPE_NAME, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous, 102400, 102400, PipePlatform.Acl(SA));
          while (true)
          {
            try
            {
            pipe_next_client.WaitForConnection();
            // Impersonation through RunAsClient needs data read from the client first, which this
            // byte provides.
            pipe_next_client.ReadByte(); // Wait for any byte (not used)
            string user = null;
            pipe_next_client.RunAsClient(new PipeStreamImpersonationWorker(() =>
            {
              user = PipePlatform.CurrentUser();
            }));
            if (string.Equals(host_user, user) && enable_connect)
            {
              // The pipe_id is taken before the answer, so a client gone before it does not leave the
              // next client the id of a pipe pair its peer still holds.
              int pipe_id = counter++;
              // The new peer's pipes are created before the reply is sent, so they exist when the
              // client opens them.
              nextClient(pipe_id);
              using (var ms = new MemoryStream())
              {
                // The reply is a normal frame of type 0 whose body is pipe_id in ASCII decimal;
                // for example pipe_id 12 gives the two bytes of "12".
                var sw = new StreamWriter(ms, Encoding.ASCII);
                sw.Write($"{pipe_id}");
                sw.Flush();
                Msg msg = new Msg();
                msg.buf = ms.ToArray();
                write(pipe_next_client, msg);
              }
              // Waits for the client to read the reply before disconnecting, since disconnecting
              // would drop unread bytes.
              PipePlatform.WaitForPipeDrain(pipe_next_client);
              pipe_next_client.Disconnect();
            }
            else
              pipe_next_client.Disconnect();
            }
            catch (Exception ex) when (thread == Thread.CurrentThread)
            {
              SLog.Error("{0}", ex.ToString());
              try { pipe_next_client.Disconnect(); } catch { }
            }
          }
        }
        catch (Exception ex)
        {
          SLog.Error("{0}", ex.ToString());
        }
        finally
        {
          lock (this)
          {
            // Only the current listener cleans up, so a thread ending after a Stop and restart
            // cannot close the new listener's pipe.
            if (thread == Thread.CurrentThread)
            {
              thread = null;
              if (pipe_next_client != null)
              {
                try
                {
                  var p = pipe_next_client;
                  pipe_next_client = null;
                  p.Close();
                }
                catch { }
              }
            }
          }
        }
      });
      thread.IsBackground = true;
      thread.Start();
    }
    // The WPF App is reached only here, so Start also runs where WPF is absent (under Mono).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void setErrorMessage(string msg) { App.errorMessage = msg; }
    /// <summary>
    /// Creates the singleton pipe on first use, then, under the lock, stops any previous run, puts
    /// the master peer in slot 0 with pipe_id -1 and starts the listener.
    /// </summary>
    public bool Start()
    {
      if (pipe_singleton == null)
      {
        try
        {
          pipe_singleton = new NamedPipeServerStream(PIPE_NAME + "singleton", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None, 102400, 102400);
        }
        catch (Exception e)
        {
          setErrorMessage(e.Message);
          SLog.Error("{0}", e.ToString());
          return false;
        }
      }

      lock (this)
      {
        Stop();
        run = true;
        peers[0] = new AppShareMasterPeer(this, -1, 0);
        peers[0].start();
        waitClient();
      }
      return true;
    }
    /// <summary>
    /// Does nothing unless running. Clearing thread before closing the listener pipe makes the
    /// listener treat its resulting exception as stale; every slot, the master's included, is
    /// aborted and emptied.
    /// </summary>
    public void Stop()
    {
      List<Peer> reset_list = new List<Peer>();
      lock (this)
      {
        if (!run)
          return;
        run = false;
        try
        {
          thread = null;
          if (pipe_next_client != null)
          {
            try
            {
              var p = pipe_next_client;
              pipe_next_client = null;
              p.Close();
            }
            catch { }
          }
        }
        catch { }
        for (int i = 0; i < peers.Length; ++i)
        {
          var peer = peers[i];
          if (peer != null)
            peer.abort();
          peers[i] = null;
          reset_list.Add(peer);
        }
      }
    }
    #endregion
  }
}
