// Stand-in for MindTouch.IO.ChunkedMemoryStream (MindTouch Dream): a read/write/seek memory stream
// that keeps its bytes in fixed-size chunks instead of one growing array, so large snapshots and
// caches don't need one big contiguous buffer.
using System;
using System.Collections.Generic;
using System.IO;

namespace MindTouch.IO
{
    public class ChunkedMemoryStream : Stream
    {
        public const int DEFAULT_CHUNK_SIZE = 16 * 1024;

        readonly int chunkSize;
        readonly List<byte[]> chunks = new List<byte[]>();
        long length;
        long position;
        bool disposed;

        public ChunkedMemoryStream() : this(DEFAULT_CHUNK_SIZE) { }

        public ChunkedMemoryStream(int chunkSize)
        {
            if (chunkSize <= 0) throw new ArgumentOutOfRangeException(nameof(chunkSize));
            this.chunkSize = chunkSize;
        }

        /// <summary>A stream holding a copy of buffer, positioned at its start.</summary>
        public ChunkedMemoryStream(byte[] buffer) : this(DEFAULT_CHUNK_SIZE)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            Write(buffer, 0, buffer.Length);
            position = 0;
        }

        public override bool CanRead => !disposed;
        public override bool CanSeek => !disposed;
        public override bool CanWrite => !disposed;
        public override long Length { get { CheckOpen(); return length; } }

        public override long Position
        {
            get { CheckOpen(); return position; }
            set
            {
                CheckOpen();
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                position = value;
            }
        }

        public override void Flush() { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            CheckArgs(buffer, offset, count);
            long available = length - position;
            if (available <= 0) return 0;
            if (count > available) count = (int)available;
            int done = 0;
            while (done < count)
            {
                int chunk = (int)(position / chunkSize);
                int inChunk = (int)(position % chunkSize);
                int n = Math.Min(chunkSize - inChunk, count - done);
                Buffer.BlockCopy(chunks[chunk], inChunk, buffer, offset + done, n);
                done += n;
                position += n;
            }
            return done;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            CheckArgs(buffer, offset, count);
            EnsureCapacity(position + count);
            int done = 0;
            while (done < count)
            {
                int chunk = (int)(position / chunkSize);
                int inChunk = (int)(position % chunkSize);
                int n = Math.Min(chunkSize - inChunk, count - done);
                Buffer.BlockCopy(buffer, offset + done, chunks[chunk], inChunk, n);
                done += n;
                position += n;
            }
            if (position > length) length = position;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            CheckOpen();
            long target;
            switch (origin)
            {
                case SeekOrigin.Begin: target = offset; break;
                case SeekOrigin.Current: target = position + offset; break;
                case SeekOrigin.End: target = length + offset; break;
                default: throw new ArgumentException("origin");
            }
            if (target < 0) throw new IOException("An attempt was made to move the position before the beginning of the stream.");
            position = target;
            return position;
        }

        /// <summary>Cuts or extends the data; extended bytes read as zero.</summary>
        public override void SetLength(long value)
        {
            CheckOpen();
            if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
            if (value > length)
            {
                EnsureCapacity(value);
                ZeroRange(length, value);
            }
            else
            {
                int keep = (int)((value + chunkSize - 1) / chunkSize);
                if (keep < chunks.Count) chunks.RemoveRange(keep, chunks.Count - keep);
            }
            length = value;
            if (position > length) position = length;
        }

        /// <summary>All bytes of the stream in one new array, whatever the position.</summary>
        public byte[] ToArray()
        {
            CheckOpen();
            var result = new byte[length];
            long left = length;
            int i = 0;
            while (left > 0)
            {
                int n = (int)Math.Min(chunkSize, left);
                Buffer.BlockCopy(chunks[i++], 0, result, (int)(length - left), n);
                left -= n;
            }
            return result;
        }

        protected override void Dispose(bool disposing)
        {
            disposed = true;
            chunks.Clear();
            base.Dispose(disposing);
        }

        void EnsureCapacity(long size)
        {
            while ((long)chunks.Count * chunkSize < size)
                chunks.Add(new byte[chunkSize]);
        }

        void ZeroRange(long from, long to)
        {
            for (long p = from; p < to;)
            {
                int chunk = (int)(p / chunkSize);
                int inChunk = (int)(p % chunkSize);
                int n = (int)Math.Min(chunkSize - inChunk, to - p);
                Array.Clear(chunks[chunk], inChunk, n);
                p += n;
            }
        }

        void CheckOpen()
        {
            if (disposed) throw new ObjectDisposedException(nameof(ChunkedMemoryStream));
        }

        static void CheckArgs(byte[] buffer, int offset, int count)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (offset < 0 || count < 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException(nameof(count));
        }
    }
}
