/*
 * Serves file transfers and a few folder and window requests for one connected device. Each
 * handler decodes a serialized MsgArg request and replies through the answer callback it was
 * given. Uploads and downloads run as tasks over a TaskPipeHost: data chunks travel on the pipe's
 * data channel, and acknowledgements and commands travel on its control channel. Each transfer
 * ends by comparing a vim.Hash.file fingerprint of the local file with one sent by the peer.
 * Per-transfer state lives in locals captured by each handler's lambdas, while the task count and
 * downloaded byte total are fields shared by all transfers and guarded by lock(this).
 */
using System;
using System.IO;
using amazon.lib;
using QuavoBex;
using static QuavoBex.RPC;

namespace DrabeVex
{
    public class FileP2P
    {
        /// <summary>
        /// Passed to the folder dialog window, and its link is consulted when a project-loaded
        /// notice arrives.
        /// </summary>
        public App.Device device;

        /// <summary>
        /// Control-channel command codes for downloads, carried in MsgArg.asInt. Finger has value
        /// 1, the same value the upload handler checks for its closing fingerprint message.
        /// </summary>
        enum Cmd
        {
            NextFrame,
            Finger
        }

        /// <summary>
        /// Running total of bytes sent by every download task in this instance. Only nextFrame adds
        /// to it, and both the read and the add go through lock(this).
        /// </summary>
        long downloaded = 0;
        public long Downloaded
        {
            get
            {
                lock (this)
                {
                    return downloaded;
                }
            }
        }
        void addDownloaded(long inc)
        {
            lock (this)
            {
                downloaded += inc;
            }
        }

        /// <summary>
        /// Number of transfer tasks started and not yet answered. It is raised at the start of each
        /// upload or download and lowered only inside doAnswer, at the moment the answer callback
        /// is actually invoked.
        /// </summary>
        int countTasks = 0;
        public int CountTasks
        {
            get
            {
                lock (this)
                {
                    return countTasks;
                }
            }
        }
        void countTasksInc()
        {
            lock (this)
            {
                countTasks++;
            }
        }
        void countTasksDec()
        {
            lock (this)
            {
                countTasks--;
            }
        }

        public void rpcTaskUploadFile(byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress, TaskPipeHost pipe)
        {
            string filePath = null;
            System.IO.FileStream fileStream = null;
            long total = 0;
            long complete = 0;
            long lastUpdateComplete = 0;

            // Ends the task. It closes the stream and, if the result is a failure while the stream
            // was still open, deletes the partly written file so no truncated copy stays at the
            // target path.
            var doAnswer = new Action<bool, byte[]>((ok, d) =>
            {
                if (fileStream != null)
                {
                    try
                    {
                        fileStream.Close();
                        fileStream = null;
                    }
                    catch
                    {
                    }
                    if (!ok && filePath != null)
                    {
                        try
                        {
                            System.IO.File.Delete(filePath);
                        }
                        catch
                        {
                        }
                    }
                }
                // Taking answer and clearing it before the call makes repeated calls harmless.
                // Without this, a cancel after a fingerprint reply would decrement countTasks a
                // second time and answer twice.
                var a = answer;
                answer = null;
                if (a != null)
                {
                    countTasksDec();
                    a(d);
                }
            });

            // Reports progress only when GetOperation's second out value is 0, when complete
            // equals total, or when at least 1% of total has arrived since the last report.
            // Example: with total 1,000,000 and the last report at 0, complete 9,000 gives 0.009
            // and is skipped, while 10,000 gives 0.01 and reports, becoming the new baseline. A
            // total of 0 never reports, which also avoids a division by zero.
            var progressUpdate = new Action(() =>
            {
                if (total > 0)
                {
                    long st, stl;
                    var currentStage = progress.GetOperation(out stl, out st);
                    bool need = false;
                    {
                        if (st == 0 || complete == total)
                        {
                            need = true;
                        }
                        else
                        {
                            need = (((complete - (double)lastUpdateComplete) / (double)total) >= 0.01);
                        }
                    }
                    if (need)
                    {
                        // Keeps the stage value returned by GetOperation and replaces only its
                        // counters, then sets the completed fraction.
                        progress.setOperation(currentStage, complete, total);
                        lastUpdateComplete = complete;
                        progress.set((float)((double)complete / (double)total));
                    }
                }
            });


            // Each data message is appended in arrival order, and progress is updated before
            // control 0 acknowledges it. A failed write ends the task with -4 for an IOException
            // and -3 for any other exception.
            pipe.OnGet = new Action<byte[]>((msg) =>
            {
                try
                {
                    fileStream.Write(msg, 0, msg.Length);
                    complete += msg.Length;

                    progressUpdate();

                    pipe.PutControl(MsgArg.SerializeToBytes(
                        new MsgArg()
                        {
                            asInt = new MsgArgInt() { val = 0 }
                        }));
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    doAnswer(false, MsgArg.SerializeToBytes(
                        new MsgArg()
                        {
                            asInt = new MsgArgInt() { val = (e is System.IO.IOException) ? -4 : -3 },
                            asString = e.Message,
                        }));
                }
            });
            // Only a control message with asInt 1 ends the upload; any other value is ignored. The
            // stream is closed first so everything written is on disk before the file is hashed.
            pipe.OnGetControl = new Action<byte[]>((msg) =>
            {
                try
                {
                    var cmd = MsgArg.Deserialize(msg);
                    if (cmd.asInt.val == 1)
                    {
                        if (fileStream != null)
                        {
                            fileStream.Close();
                            fileStream = null;
                        }

                        if (vim.Hash.file(filePath) == cmd.asUInt64.val)
                        {
                            doAnswer(true, MsgArg.SerializeToBytes(
                                new MsgArg()
                                {
                                    asInt = new MsgArgInt() { val = 0 }
                                }));
                        }
                        else
                        {
                            doAnswer(false, MsgArg.SerializeToBytes(
                                new MsgArg()
                                {
                                    asInt = new MsgArgInt() { val = -4 },
                                    asString = "Fingerprint mismatch"
                                }));
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    doAnswer(false, MsgArg.SerializeToBytes(
                        new MsgArg()
                        {
                            asInt = new MsgArgInt() { val = (e is System.IO.IOException) ? -4 : -3 },
                            asString = e.Message,
                        }));
                }
            });
            // A cancel ends the task with code 4, and because doAnswer does the cleanup, an upload
            // whose stream is still open is deleted.
            progress.AddCancelRequestListener(() =>
            {
                doAnswer(false, MsgArg.SerializeToBytes(
                    new MsgArg()
                    {
                        asInt = new MsgArgInt() { val = 4 },
                        asString = "User cancel"
                    }));
            });

            try
            {
                // Raised before anything can fail, so every later doAnswer, including the one in
                // the catch below, has a matching increment to undo.
                countTasksInc();
                MsgArg data2 = MsgArg.Deserialize(data);
                string p = data2.asString;
                // Strips the prefix by length alone, without checking it. Example: a request
                // string "C:\x" is only 4 characters long, so Substring(7) throws and the catch
                // answers -3.
                filePath = p.Substring("file://".Length);
                ralveto.Utils.EnsureDirectory(filePath);
                // File.Create truncates an existing file, so an upload replaces whatever was
                // already at the path.
                fileStream = System.IO.File.Create(filePath);
                total = (long)data2.asUInt64.val;
                // First progress report with complete at 0. The control 0 that follows tells the
                // peer the file is open for data.
                progressUpdate();

                pipe.PutControl(MsgArg.SerializeToBytes(
                    new MsgArg()
                    {
                        asInt = new MsgArgInt() { val = 0 }
                    }));
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
                doAnswer(false, MsgArg.SerializeToBytes(
                    new MsgArg()
                    {
                        asInt = new MsgArgInt() { val = (e is System.IO.IOException) ? -4 : -3 },
                        asString = e.Message,
                    }));
            }
        }
        /// <summary>
        /// Sends a local file to the peer in chunks of up to 4096 bytes. The first chunk is pushed
        /// at start; after that, one chunk is sent per NextFrame control from the peer. At end of
        /// file it sends a Finger control, and the peer's Finger reply carries its hash of the
        /// received data, which is compared with the hash of the source file.
        /// </summary>
        public void rpcTaskDownloadFile(byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress, TaskPipeHost pipe)
        {
            string filePath = null;
            System.IO.FileStream fileStream = null;
            long total = 0;
            long complete = 0;
            long lastUpdateComplete = 0;

            // Same single-shot completion as in uploads, but nothing is deleted on failure because
            // here the file is the source, opened for reading.
            var doAnswer = new Action<byte[]>((d) =>
            {
                if (fileStream != null)
                {
                    try
                    {
                        fileStream.Close();
                        fileStream = null;
                    }
                    catch
                    {
                    }
                }
                var a = answer;
                answer = null;
                if (a != null)
                {
                    countTasksDec();
                    a(d);
                }
            });

            var progressUpdate = new Action(() =>
            {
                if (total > 0)
                {
                    long st, stl;
                    var currentStage = progress.GetOperation(out stl, out st);
                    bool need = false;
                    {
                        if (st == 0 || complete == total)
                        {
                            need = true;
                        }
                        else
                        {
                            need = (((complete - (double)lastUpdateComplete) / (double)total) >= 0.01);
                        }
                    }
                    if (need)
                    {
                        progress.setOperation(currentStage, complete, total);
                        lastUpdateComplete = complete;
                        progress.set((float)((double)complete / (double)total));
                    }
                }
            });

            // Example for a 10,000-byte file: reads return 4096, 4096 and 1808 bytes. The last
            // chunk is copied into an exact 1808-byte array so the peer gets no padding, and the
            // next read of 0 sends Finger instead of data. Progress is updated before each read,
            // so the final 100% report comes on the call that reaches end of file.
            var nextFrame = new Action(() =>
            {
                progressUpdate();
                const int frameSize = 4096;
                byte[] bb = new byte[frameSize];
                int rr = fileStream.Read(bb, 0, bb.Length);
                if (rr > 0)
                {
                    complete += rr;
                    if (rr != frameSize)
                    {
                        byte[] b2 = new byte[rr];
                        Array.Copy(bb, b2, rr);
                        pipe.Put(b2);
                    }
                    else
                    {
                        pipe.Put(bb);
                    }

                    // Counts only bytes actually handed to the pipe toward the shared Downloaded
                    // total.
                    addDownloaded(rr);
                }
                else
                {
                    pipe.PutControl(MsgArg.SerializeToBytes(
                        new MsgArg()
                        {
                            asInt = new MsgArgInt() { val = (int)Cmd.Finger }
                        }));
                }
            });
            // Command values other than NextFrame and Finger pass through the switch untouched.
            // Any exception, including a read failure inside nextFrame, ends the task with -4 for
            // an IOException and -3 otherwise.
            pipe.OnGetControl = new Action<byte[]>((msg) =>
            {
                try
                {
                    MsgArg cmd = MsgArg.Deserialize(msg);
                    switch ((Cmd)cmd.asInt.val)
                    {
                        case Cmd.NextFrame:
                            {
                                nextFrame();
                                break;
                            }
                        case Cmd.Finger:
                            {
                                // The source stream is closed before hashing, so doAnswer later
                                // finds it null and only sends the reply.
                                if (fileStream != null)
                                {
                                    fileStream.Close();
                                    fileStream = null;
                                }

                                if (vim.Hash.file(filePath) == cmd.asUInt64.val)
                                {
                                    doAnswer(MsgArg.SerializeToBytes(
                                        new MsgArg()
                                        {
                                            asInt = new MsgArgInt() { val = 0 }
                                        }));
                                }
                                else
                                {
                                    doAnswer(MsgArg.SerializeToBytes(
                                        new MsgArg()
                                        {
                                            asInt = new MsgArgInt() { val = -4 },
                                            asString = "Fingerprint mismatch"
                                        }));
                                }

                                break;
                            }
                    }
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    doAnswer(MsgArg.SerializeToBytes(
                        new MsgArg()
                        {
                            asInt = new MsgArgInt() { val = (e is System.IO.IOException) ? -4 : -3 },
                            asString = e.Message,
                        }));
                }
            });
            // A cancel answers with code 4 and closes the source stream.
            progress.AddCancelRequestListener(() =>
            {
                doAnswer(MsgArg.SerializeToBytes(
                    new MsgArg()
                    {
                        asInt = new MsgArgInt() { val = 4 },
                        asString = "User cancel"
                    }));
            });

            try
            {
                countTasksInc();
                MsgArg data2 = MsgArg.Deserialize(data);
                string p = data2.asString;
                filePath = p.Substring("file://".Length);
                // Opened read-only with FileShare.Read, so other readers may keep the file open
                // but writers are refused during the transfer. total comes from the file length at
                // open time.
                fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, FileAccess.Read, FileShare.Read);
                total = fileStream.Length;

                progressUpdate();
                // Pushing the first chunk without waiting for NextFrame starts the
                // request-and-reply cycle that paces the rest.
                nextFrame();
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
                doAnswer(MsgArg.SerializeToBytes(
                    new MsgArg()
                    {
                        asInt = new MsgArgInt() { val = (e is System.IO.IOException) ? -4 : -3 },
                        asString = e.Message,
                    }));
            }
        }
        public void rpcRequestCheckFolder(byte[] data, Action<byte[]> answer)
        {
            bool dir_exist = System.IO.Directory.Exists(MsgArg.Deserialize(data).asString);
            answer(MsgArg.SerializeToBytes(
                    new MsgArg()
                    {
                        asInt = new MsgArgInt() { val = (dir_exist) ? 1 : 0 }
                    }));
        }
        /// <summary>
        /// Passes the request's string to ralveto.Utils.RequestGetUNCPath and replies with the path
        /// its callback supplies. The reply is sent only when that callback runs.
        /// </summary>
        public void rpcRequestValidateUNC(byte[] data, Action<byte[]> answer)
        {
            ralveto.Utils.RequestGetUNCPath(MsgArg.Deserialize(data).asString, (path) =>
            {
                answer(MsgArg.SerializeToBytes(new MsgArg() { asString = path }));
            }, false);
        }
        /// <summary>
        /// Opens an UnavailableWindow on the UI thread, owned by the main window, with the device
        /// and the first two strings of the request. The answer callback goes to the window, so the
        /// reply comes from there, not from this method. Without a main window nothing is shown and
        /// no reply is sent.
        /// </summary>
        public void rpcTaskSelectFolderDialog(byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            UnavailableWindow unavailableWindow = null;

            // With a progress object, a cancel closes the window on the UI thread and forgets it;
            // without one, no cancel listener is registered.
            if (progress != null)
            {
                progress.AddCancelRequestListener(() =>
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        if (unavailableWindow != null) unavailableWindow.Close();
                        unavailableWindow = null;
                    }));
                });
            }

            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (System.Windows.Application.Current.MainWindow != null)
                {
                    MsgArg data2 = MsgArg.Deserialize(data);

                    unavailableWindow = new UnavailableWindow();
                    unavailableWindow.Owner = System.Windows.Application.Current.MainWindow;
                    unavailableWindow.Init(device, data2.asStrings.list[0], data2.asStrings.list[1], answer);
                    unavailableWindow.Show();
                }

            }));

        }
        /// <summary>
        /// On the UI thread, hands the request's string and the device link's Name to
        /// MainWindow.OnProjectLoaded. It does nothing while there is no main window or the device
        /// has no link.
        /// </summary>
        public void rpcActionOnProjectLoaded(byte[] data)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (System.Windows.Application.Current.MainWindow != null && device.link != null)
                {
                    MsgArg data2 = MsgArg.Deserialize(data);
                    ((MainWindow)System.Windows.Application.Current.MainWindow).OnProjectLoaded(data2.asString, device.link.Name);
                }
            }));
        }

        public FileP2P(App.Device device)
        {
            this.device = device;
        }
    }
}
