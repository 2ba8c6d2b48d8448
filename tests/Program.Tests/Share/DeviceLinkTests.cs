using System;
using System.IO;
using System.Linq;
using amazon.lib;
using QuavoBex;
using Xunit;

namespace Program.Tests.Share
{
    // 005's device link. A stand-in iPad is plugged in and LinkDevices finds it; the
    // device's upload and download RPC tasks (FileP2P) write a file and read it back, checked by its
    // fingerprint as the device sends it. (LogP2P writes through App, a WPF Application: not loadable under Mono.)
    public class DeviceLinkTests
    {
        static byte[] Msg(MsgArg a) => MsgArg.SerializeToBytes(a);

        [Fact]
        public void QuotedLogParameterKeepsAClosingTokenThatStartsWithADash()
        {
            Assert.True(DrabeVex.App.getCmdLineParam(new[] { "-log", "\"C:\\logs", "-ipad\"", "-x" }, "-log", out var value));
            Assert.Equal("C:\\logs -ipad", value);
        }

        [Fact]
        public void StandInDeviceIsFoundAndGoneWhenUnplugged()
        {
            var links = new DrabeVex.LinkDevices();
            string connected = null, disconnected = null;
            links.OnDeviceConnected = u => connected = u;
            links.OnDeviceDisconnected = u => disconnected = u;

            iMobileDevice.StandIn.Attach("ipad-job7", "Site iPad", 12345);
            links.Update();
            Assert.Equal("ipad-job7", connected);
            Assert.Contains("ipad-job7", links.Devices);

            iMobileDevice.StandIn.Detach("ipad-job7");
            links.Update();
            Assert.Equal("ipad-job7", disconnected);
            Assert.False(links.IsDeviceConnected);
        }

        [Fact]
        public void FileUploadedToAgentAndDownloadedBack()
        {
            var dir = Path.Combine(Path.GetTempPath(), "share_job7_" + Guid.NewGuid().ToString("N"));
            var path = Path.Combine(dir, "sub", "model.rvz");
            var content = new byte[10000];
            new Random(7).NextBytes(content);
            var src = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(src, content);
            ulong finger = vim.Hash.file(src);
            var files = new DrabeVex.FileP2P(new DrabeVex.App.Device { udid = "ipad-job7" });

            // Upload: the device sends the path and size, then the data frames, then its fingerprint.
            MsgArg up = null;
            var pipe = new RPC.TaskPipeHost();
            files.rpcTaskUploadFile(Msg(new MsgArg { asString = "file://" + path, asUInt64 = new MsgArgUInt64 { val = (ulong)content.Length } }),
                a => up = MsgArg.Deserialize(a), new ralveto.ProgressAsyncBase(), pipe);
            pipe.OnGet(new ArraySegment<byte>(content, 0, 4096).ToArray());
            pipe.OnGet(new ArraySegment<byte>(content, 4096, content.Length - 4096).ToArray());
            pipe.OnGetControl(Msg(new MsgArg { asInt = new MsgArgInt { val = 1 }, asUInt64 = new MsgArgUInt64 { val = finger } }));
            Assert.Equal(0, up.asInt.val);
            Assert.Equal(content, File.ReadAllBytes(path));

            // Download: the device asks for frames until the file is read, then checks the fingerprint.
            MsgArg down = null;
            var pipe2 = new RPC.TaskPipeHost();
            files.rpcTaskDownloadFile(Msg(new MsgArg { asString = "file://" + path }), a => down = MsgArg.Deserialize(a), new ralveto.ProgressAsyncBase(), pipe2);
            for (int i = 0; i < 3; i++)
                pipe2.OnGetControl(Msg(new MsgArg { asInt = new MsgArgInt { val = 0 } }));
            Assert.Equal(content.Length, files.Downloaded);
            pipe2.OnGetControl(Msg(new MsgArg { asInt = new MsgArgInt { val = 1 }, asUInt64 = new MsgArgUInt64 { val = finger } }));
            Assert.Equal(0, down.asInt.val);
            Directory.Delete(dir, true);
            File.Delete(src);
        }

        [Fact]
        public void UploadWithWrongFingerprintIsRefused()
        {
            var path = Path.Combine(Path.GetTempPath(), "share_job7_" + Guid.NewGuid().ToString("N") + ".bin");
            var files = new DrabeVex.FileP2P(new DrabeVex.App.Device { udid = "ipad-job7" });
            MsgArg up = null;
            var pipe = new RPC.TaskPipeHost();
            files.rpcTaskUploadFile(Msg(new MsgArg { asString = "file://" + path, asUInt64 = new MsgArgUInt64 { val = 3 } }),
                a => up = MsgArg.Deserialize(a), new ralveto.ProgressAsyncBase(), pipe);
            pipe.OnGet(new byte[] { 1, 2, 3 });
            pipe.OnGetControl(Msg(new MsgArg { asInt = new MsgArgInt { val = 1 }, asUInt64 = new MsgArgUInt64 { val = 42 } }));
            Assert.Equal(-4, up.asInt.val);
            Assert.Equal("Fingerprint mismatch", up.asString);
            File.Delete(path);
        }
    }
}
