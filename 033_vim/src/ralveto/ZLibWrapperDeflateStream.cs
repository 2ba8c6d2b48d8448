/*
 * Wraps a DeflateStream in the zlib format of RFC 1950: a 2-byte header, the raw deflate body, and
 * a 4-byte big-endian Adler-32 checksum of the uncompressed data. A State field moves from Head to
 * Body to Tail. The first Read or Write handles the header and creates the inner DeflateStream,
 * and later calls pass through it while updating the checksum. The trailer is checked when input
 * ends, or written on dispose once the body has started. When decompressing, ClampedStream hides
 * the trailer from the inflater so it can be read and verified afterwards.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.IO.Compression;

namespace ralveto
{
    public class ZLibWrapperDeflateStream : Stream
    {
        readonly Stream baseStream;
        readonly CompressionMode mode;
        readonly bool leaveOpen;

        /// <summary>
        /// These are mutable struct fields, not readonly, so Update calls and index changes on them
        /// persist.
        /// </summary>
        HeadTailStack headTailStack;
        Adler32 adler;

        DeflateStream defalteStream;

        State state;

        /// <summary>
        /// Total bytes passed to Write. purgeBuffers uses zero to detect a stream that received no
        /// data after the header.
        /// </summary>
        int writeCount;

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (CanRead == false) { throw new NotSupportedException("This stream does not support reading"); }
            switch (state)
            {
                case State.Head:
                    // Input stream must contain atleast 2 header bytes and 4 tailer bytes
                    // zlib - http://www.ietf.org/rfc/rfc1950.txt 
                    long length = baseStream.Length - 6;
                    // The base stream needs a readable Length and at least 7 bytes: 2 for the
                    // header, 4 for the trailer and some body.
                    if (length <= 0) { throw new InvalidDataException("Short input stream"); }

                    if (baseStream.Read(headTailStack.buf, 0, 2) != 2) { throw new InvalidDataException("Short input stream"); }
                    // CMF CINFO
                    // FLG  FLEVEL | DIC | FCHECK
                    // FCHECK      modulo 31 checksum of FLEVEL | DICT | FCHECK
                    int h = (headTailStack.buf[0] << 8) | (headTailStack.buf[1] & 0XFF);
                    // For the common 0x78 0x9C header, h = 0x789C = 30876 = 31 × 996, so it
                    // passes. h & 0xF00 is 0x800 and bit 0x20 is clear, so the next two checks
                    // pass too.
                    if ((h % 31) != 0) { throw new InvalidDataException("Header checksum illegal"); }
                    // CM    = CMF & 0XF - Compression method
                    if ((h & 0XF00) != 0X800) { throw new InvalidDataException("Compression Method unknown"); }
                    // FDICT = FLG & 0X20 - preset dictionary
                    if ((h & 0X20) != 0) { throw new InvalidDataException("Compression Dictionary flag not suppoorted"); }
                    // FLEVEL = FLG & 0XC0 - compression utility parameter
                    // Not use for decompression

                    // Move into next step
                    defalteStream = new DeflateStream(new ClampedStream(baseStream), mode, true);
                    // The header has now been consumed, so the clamped stream starts at the
                    // deflate body.
                    state = State.Body;
                    // break omitted - continues with inflating
                    goto EnsureDeflate;

                case State.Body:
                    EnsureDeflate:

                    int c = defalteStream.Read(buffer, offset, count);
                    // A zero read from the inflater marks the end of the body, and only then is
                    // the trailer checked.
                    if (c > 0)
                    {
                        // Got some uncompressed bytes
                        adler.Update(buffer, offset, c);
                        return c;
                    }
                    // Nothing more to inflate - so move onto tail
                    uint v = adler.Value;
                    // The trailer is stored most significant byte first. Popping from index 3
                    // compares the last byte read with the checksum's low byte, then shifts to the
                    // next byte.
                    if (baseStream.Read(headTailStack.buf, 0, 4) != 4) { throw new InvalidDataException("Short input stream"); }
                    headTailStack.index = 3;
                    for (int i = 0; i < 4; ++i)
                    {
                        if (headTailStack.Pop() != (byte)(v & 0XFF))
                        {
                            throw new InvalidDataException("Crc error input stream");
                        }
                        v >>= 8;
                    }
                    // After a successful check, every further read returns 0.
                    state = State.Tail;
                    goto case State.Tail;

                case State.Tail:
                    return 0;

            };
            return 0;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (CanWrite == false) { throw new NotSupportedException("This stream does not support writing"); }
            // Counted before the state switch, so it also includes bytes passed while in Tail.
            writeCount += count;
            switch (state)
            {
                case State.Head:
                    // See http://www.ietf.org/rfc/rfc1950.txt
                    headTailStack.buf[0] = 0X78;
                    headTailStack.buf[1] = 0X9C;
                    // 78  - CM=8 CINFO=7 (windows size 32K)
                    // 9C  - FLG=10011100 
                    //              FDIC=0 (no preset)
                    //              FLEVEL=2 (compression level 0-3)
                    //              FCHECK=28 (produces 0X789C is divisible by 31 | produce a multiple of 31)

                    baseStream.Write(headTailStack.buf, 0, 2);
                    
                    // leaveOpen is true so that closing the inner stream at dispose leaves the
                    // base stream open for the trailer.
                    defalteStream = new DeflateStream(baseStream, mode, true);
                    state = State.Body;
                    goto EnsureDeflate;

                case State.Body:
                    EnsureDeflate:
                    defalteStream.Write(buffer, offset, count);
                    adler.Update(buffer, offset, count);
                    break;

                // Writes arriving once the trailer stage is reached are dropped.
                case State.Tail:
                    // Write not supported at this point
                    break;
            }
        }

        void purgeBuffers(bool disposing)
        {
            if (disposing)
            {
                // Only a stream that got past the header has anything to finish. If Read or Write
                // was never called, state is still Head and nothing is written.
                if (this.state == State.Body)
                {
                    state = State.Tail;
                    // Closing the inner stream flushes its remaining compressed data to the base
                    // stream before the checksum is appended.
                    defalteStream.Close();
                    defalteStream = null;
                    if (mode == CompressionMode.Compress)
                    {
                        // Reached when Write was called only with zero-length buffers. The two
                        // bytes written here form an empty final deflate block.
                        if (writeCount == 0)
                        {
                            headTailStack.buf[0] = 0X03; // Final block
                            headTailStack.buf[1] = 0X00;
                            baseStream.Write(headTailStack.buf, 0, 2);
                        }
                        // Write out the final 4 bytes - checksum
                        uint v = adler.Value;
                        // Writes big-endian. For example, a checksum of 0x00620062, the Adler-32
                        // of the single byte 'a', goes out as 00 62 00 62.
                        for (int i = 3; i >= 0; --i)
                        {
                            headTailStack.buf[i] = (byte)(v & 0XFF);
                            v >>= 8;
                        }
                        baseStream.Write(headTailStack.buf, 0, 4);
                    }
                }
            }
        }
        public override void Flush()
        {
            if (mode == CompressionMode.Compress) defalteStream?.Flush();
        }


        public override bool CanRead => (mode == CompressionMode.Decompress) && baseStream.CanRead;

        public override bool CanWrite => (mode == CompressionMode.Compress) && baseStream.CanWrite;

        public override void SetLength(long value)
        {
            throw new NotSupportedException("This stream does not support SetLength");
        }

        public override long Length => throw new NotSupportedException("This stream does not support Length");

        public override bool CanSeek => false;

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("This stream does not support seeking");
        }

        public override long Position { get => throw new NotSupportedException("This stream does not support seeking"); set => throw new NotSupportedException("This stream does not support seeking"); }


        protected override void Dispose(bool disposing)
        {
            // The trailer is written before the base stream may be disposed. The nested finally
            // blocks make base.Dispose run even if finishing or disposing throws.
            try { purgeBuffers(disposing); }
            finally
            {
                try
                {
                    if (disposing)
                    {
                        if (!leaveOpen)
                        {
                            baseStream?.Dispose();
                        }
                    }
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }

        public ZLibWrapperDeflateStream(Stream stream, CompressionMode mode, bool leaveOpen = false)
        {
            // One 4-byte buffer serves both the 2-byte header and the 4-byte trailer.
            headTailStack = new HeadTailStack(count: 4);
            // Adler-32 starts at 1, meaning low sum 1 and high sum 0.
            adler = new Adler32().Init();
            state = State.Head;
            writeCount = 0;
            this.baseStream = stream;
            this.mode = mode;
            this.leaveOpen = leaveOpen;
        }

        public static Stream New(Stream stream, CompressionMode mode, bool leaveOpen = false)
        {
            return new ZLibWrapperDeflateStream(stream, mode, leaveOpen);
        }

        enum State
        {
            Head,
            Body,
            Tail
        }


        struct HeadTailStack
        {
            public readonly byte[] buf;
            public int index;

            public HeadTailStack(int count)
            {
                buf = new byte[count];
                index = -1;
            }


            public byte Pop()
            {
                // Returns the byte at index and then moves down, so successive pops walk the
                // buffer from the end toward the start.
                return buf[index--];
            }
        }

        struct Adler32
        {
            const uint BASE = 65521;

            uint checksum;

            public uint Value => checksum;

            public void Update(byte[] buffer, int offset, int count)
            {
                uint high = checksum >> 16;
                uint low = checksum & 0XFFFF;

                // Based on translation of zutil.c 

                while (count > 0)
                {
                    // max count processed to avoid overflow
                    const int CHUNK = 3800;
                    int n = CHUNK;
                    if (n > count)
                    {
                        n = count;
                    }
                    count -= n;
                    while (--n >= 0)
                    {
                        low += (uint)(buffer[offset++] & 0XFF);
                        high += low;
                    }
                    // Reducing modulo 65521 once per chunk instead of once per byte gives the same
                    // result, because both sums are only ever added to.
                    low %= BASE;
                    high %= BASE;
                }
                // Packs the high sum into the upper 16 bits and the low sum into the lower 16.
                checksum = (high << 16) | low;
            }

            public Adler32 Init()
            {
                checksum = 1;
                return this;
            }

        }


        internal class ClampedStream : Stream
        {
            readonly Stream baseStream;

            long length;

            public override int Read(byte[] buffer, int offset, int count)
            {
                // The limit is computed on the first read, after the outer stream has consumed the
                // header, and it leaves the last 4 bytes unread. For example, a 100-byte stream at
                // position 2 gives 94 readable bytes.
                if (length < 0)
                {
                    length = this.baseStream.Length - baseStream.Position - 4;
                    if (length <= 0)
                        return 0;
                }
                // Each request is cut to what remains, so the inflater sees end of data exactly
                // where the trailer begins.
                count = (int)Math.Min(count, length);
                if (count <= 0)
                { return 0; }
                int ret = this.baseStream.Read(buffer, offset, count);
                if (ret >= 0)
                    this.length -= ret;
                return ret;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException("This stream does not support writing");
            }

            public override void Flush()
            {
                throw new NotSupportedException("This stream does not support writing");
            }


            public override bool CanRead => baseStream.CanRead;

            public override bool CanWrite => false;


            public override void SetLength(long value)
            {
                throw new NotSupportedException("This stream does not support SetLength");
            }

            public override long Length => throw new NotSupportedException("This stream does not support Length");

            public override bool CanSeek => false;

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException("This stream does not support seeking");
            }

            public override long Position { get => throw new NotSupportedException("This stream does not support seeking"); set => throw new NotSupportedException("This stream does not support seeking"); }


            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
            }

            public ClampedStream(Stream stream)
            {
                this.baseStream = stream;
                length = -1;
            }

        }
    }
}
