// Written for the build: vim.Hash, the seeded form of the table-driven fingerprints in HashV4
// (same algorithm: Hash.Long(x, seed) chains x into seed), with State64/State32 for hashing a run
// of values one Update at a time. Only the overloads the callers use.
using System;
using System.Text;

namespace vim
{
    public static class Hash
    {
        static byte[] B(long v) => BitConverter.GetBytes(v);
        static byte[] B(ulong v) => BitConverter.GetBytes(v);
        static byte[] B(Guid v) => v.ToByteArray();

        public static ulong Long(string obj, ulong seed = 0) => obj == null ? seed : HashV4.incLong(seed, obj);
        public static ulong Long(ulong obj, ulong seed = 0) => HashV4.incLong(seed, B(obj));
        public static ulong Long(long obj, ulong seed = 0) => HashV4.incLong(seed, B(obj));
        public static ulong Long(int obj, ulong seed = 0) => HashV4.incLong(seed, obj);
        public static ulong Long(double obj, ulong seed = 0) => HashV4.incLong(seed, obj);
        public static ulong Long(float obj, ulong seed = 0) => HashV4.incLong(seed, obj);
        public static ulong Long(Guid obj, ulong seed = 0) => HashV4.incLong(seed, B(obj));
        public static ulong Long(byte[] obj, ulong seed = 0) => obj == null ? seed : HashV4.incLong(seed, obj);
        public static ulong Long(int[] obj, ulong seed = 0) => obj == null ? seed : HashV4.incLong(seed, obj);
        public static ulong Long(uint[] obj, ulong seed = 0) => obj == null ? seed : HashV4.incLong(seed, obj);
        public static ulong Long(float[] obj, ulong seed = 0) => obj == null ? seed : HashV4.incLong(seed, obj);
        public static ulong Long(double[] obj, ulong seed = 0) => obj == null ? seed : HashV4.incLong(seed, obj);
        public static ulong Long(ulong[] obj, ulong seed = 0)
        {
            if (obj == null) return seed;
            foreach (var v in obj) seed = HashV4.incLong(seed, B(v));
            return seed;
        }

        public static uint Int(string obj, uint seed = 0) => obj == null ? seed : HashV4.incInt(seed, obj);
        public static uint Int(int obj, uint seed = 0) => HashV4.incInt(seed, obj);
        public static uint Int(uint obj, uint seed = 0) => HashV4.incInt(seed, obj);

        /// <summary>Fingerprint of the file's bytes; 0 for an empty or unreadable file.</summary>
        public static ulong file(string fileSystemFullName, ulong seed = 0) => HashV4.file(seed, fileSystemFullName);
        /// <summary>Fingerprint of the file's first len bytes (all of them when len is -1).</summary>
        public static ulong file(string fileSystemFullName, long len) => HashV4.file(0, fileSystemFullName, len);

        public static State64 Reset(ulong seed = 0) => new State64(seed);
        public static State32 Reset32(uint seed = 0) => new State32(seed);

        /// <summary>64-bit running hash: Update chains each value in turn, Get returns the result.</summary>
        public struct State64
        {
            ulong h;
            public State64(ulong seed) { h = seed; }
            public ulong Get() => h;
            public void Update(string v) { if (v != null) h = HashV4.incLong(h, v); }
            public void Update(int v) => h = HashV4.incLong(h, v);
            public void Update(uint v) => h = HashV4.incLong(h, (int)v);
            public void Update(long v) => h = HashV4.incLong(h, B(v));
            public void Update(ulong v) => h = HashV4.incLong(h, B(v));
            public void Update(float v) => h = HashV4.incLong(h, v);
            public void Update(double v) => h = HashV4.incLong(h, v);
            public void Update(bool v) => h = HashV4.incLong(h, v ? 1 : 0);
            public void Update(Guid v) => h = HashV4.incLong(h, B(v));
            public void Update(byte[] v) { if (v != null) h = HashV4.incLong(h, v); }
            public void Update(int[] v) { if (v != null) h = HashV4.incLong(h, v); }
            /// <summary>The first count values of v.</summary>
            public void Update(int[] v, int count) { for (int i = 0; i < count; i++) Update(v[i]); }
            public unsafe void Update(double* v, int count) { for (int i = 0; i < count; i++) Update(v[i]); }
            public void Update(System.Collections.Generic.IReadOnlyList<vim.Plane3d> planes)
            {
                if (planes == null) return;
                foreach (var p in planes) { Update(p.normal.x); Update(p.normal.y); Update(p.normal.z); Update(p.dist); }
            }
            public void Update(System.Collections.Generic.IReadOnlyList<int> v) { if (v != null) for (int i = 0; i < v.Count; i++) Update(v[i]); }
            public unsafe void Update(byte* p, int length) { var b = new byte[length]; for (int i = 0; i < length; i++) b[i] = p[i]; Update(b); }
            public void Update(uint[] v) { if (v != null) h = HashV4.incLong(h, v); }
            public void Update(float[] v) { if (v != null) h = HashV4.incLong(h, v); }
            public void Update(double[] v) { if (v != null) h = HashV4.incLong(h, v); }
        }

        /// <summary>32-bit running hash.</summary>
        public struct State32
        {
            uint h;
            public State32(uint seed) { h = seed; }
            public uint Get() => h;
            public void Update(string v) { if (v != null) h = HashV4.incInt(h, v); }
            public void Update(int v) => h = HashV4.incInt(h, v);
            public void Update(uint v) => h = HashV4.incInt(h, v);
            public void Update(bool v) => h = HashV4.incInt(h, v ? 1 : 0);
            public void Update(DateTime v) { Update((int)v.Ticks); Update((int)(v.Ticks >> 32)); }
        }
    }
}
