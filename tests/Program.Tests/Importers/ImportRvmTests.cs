// RVM: the RVM importer's export, as its rpcExport handler runs it (006 Importer.DoExport:
// RVMLoader.LoadRVM with the ExportArgs the scheduler sent, then ProgressBar.End answers the request). The native
// reader is the stand-in stubs/rvmparser (binary RVM: HEAD, MODL, CNTB/CNTE, PRIM boxes and facet groups).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using amazon.lib;
using Xunit;

namespace Program.Tests.Importers
{
    [Collection(ImportersCollection.Name)]
    public class ImportRvmTests
    {
        sealed class Holder : Evvirel.IProgressBarHolder
        {
            public Evvirel.ProgressBar exportProgress { get; set; }
            public bool? exited;
            public void ExitApp(bool isOk) => exited = isOk;
        }

        // RVM: big-endian words; chunk ids one character per word, then the next chunk's offset and a spare word
        sealed class Rvm
        {
            readonly List<byte> b = new List<byte>();
            int chunkStart;
            public Rvm U(uint v) { b.Add((byte)(v >> 24)); b.Add((byte)(v >> 16)); b.Add((byte)(v >> 8)); b.Add((byte)v); return this; }
            public Rvm F(float f) => U(BitConverter.ToUInt32(BitConverter.GetBytes(f), 0));
            public Rvm S(string s)
            {
                var t = Encoding.ASCII.GetBytes(s); var words = (t.Length + 4) / 4;
                U((uint)words); b.AddRange(t); b.AddRange(new byte[words * 4 - t.Length]); return this;
            }
            public Rvm Chunk(string id) { End(); chunkStart = b.Count; foreach (var c in id) U(c); U(0); U(0); return this; }
            void End() { if (b.Count == 0) return; var off = (uint)b.Count; for (int i = 0; i < 4; i++) b[chunkStart + 16 + i] = (byte)(off >> (24 - 8 * i)); }
            public byte[] Bytes() { End(); return b.ToArray(); }
        }

        static byte[] PipeModel()
        {
            var r = new Rvm();
            r.Chunk("HEAD").U(2).S("AVEVA PDMS Design").S("note").S("Mon Dec 13 2026").S("tester").S("UTF-8");
            r.Chunk("MODL").U(1).S("PRJ").S("/SITE-1");
            r.Chunk("CNTB").U(1).S("/PIPE-1").F(0).F(0).F(0).U(2);
            r.Chunk("PRIM").U(1).U(2);
            foreach (var m in new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 100, 0, 0 }) r.F(m);
            foreach (var v in new float[] { -50, -50, -50, 50, 50, 50 }) r.F(v);
            r.F(100).F(100).F(100);
            r.Chunk("CNTE").U(1);
            r.Chunk("END:").U(1);
            return r.Bytes();
        }

        static (ResultInfo result, vim.ExportArgs answer, Holder holder) Export(string file, ImporterProject prj)
        {
            var holder = new Holder();
            vim.ExportArgs answer = null;
            var pb = new Evvirel.ProgressBar(holder, bytes => answer = vim.ExportArgs.Deserialize(bytes), new ralveto.ProgressAsyncBase());
            holder.exportProgress = pb;
            var result = ImportRVM.RVMLoader.LoadRVM(prj.ExportArgs(), file, pb);
            pb.End(result);
            return (result, answer, holder);
        }

        [Fact]
        public void RvmBoxIsWrittenIntoTheProject()
        {
            var file = Path.Combine(Path.GetTempPath(), "pipe_" + Guid.NewGuid().ToString("N") + ".rvm");
            File.WriteAllBytes(file, PipeModel());
            try
            {
                using var prj = new ImporterProject(file);
                var (result, answer, holder) = Export(file, prj);
                Assert.True(result.IsOk, result.ToString());
                Assert.Equal(0, answer.res);
                Assert.True(holder.exited);
                ImporterProject.AssertSceneWritten(prj);
                // the box's 12 triangles (Export is internal to the importer)
                var scene = (vimexp.Scene)typeof(ImportRVM.RVMLoader).Assembly.GetType("ImportRVM.Export").GetProperty("CurrentScenePart").GetValue(null);
                Assert.Equal(12UL, scene.stats.geom.faces);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void FileThatIsNotRvmAnswersWithAnError()
        {
            var file = Path.Combine(Path.GetTempPath(), "bad_" + Guid.NewGuid().ToString("N") + ".rvm");
            File.WriteAllText(file, "not an rvm file");
            try
            {
                using var prj = new ImporterProject(file);
                var (result, answer, holder) = Export(file, prj);
                Assert.False(result.IsSucceeded);
                Assert.NotEqual(0, answer.res);
                Assert.False(holder.exited);
            }
            finally { File.Delete(file); }
        }
    }
}
