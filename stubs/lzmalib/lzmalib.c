/* Stand-in for the native lzmalib that ralveto.LZMA (033_vim/src/ralveto/vim.lzma.cs) calls.
   It does the real LZMA2 work through liblzma (xz container), reading and writing the file
   descriptors the managed FileStreams hand over. Built by Directory.Build.targets with gcc on Linux. */
#include <lzma.h>
#include <stdint.h>
#include <unistd.h>

typedef int (*progress_cb)(uint64_t in_size, uint64_t out_size);

enum { OK = 0, ERROR_DATA = 1, ERROR_MEM = 2, ERROR_CRC = 3, ERROR_UNSUPPORTED = 4, ERROR_PARAM = 5,
       ERROR_READ = 8, ERROR_WRITE = 9, ERROR_PROGRESS = 10, ERROR_FAIL = 11 };

static int map_ret(lzma_ret r)
{
    switch (r) {
    case LZMA_MEM_ERROR: return ERROR_MEM;
    case LZMA_FORMAT_ERROR: case LZMA_DATA_ERROR: case LZMA_BUF_ERROR: return ERROR_DATA;
    case LZMA_OPTIONS_ERROR: case LZMA_UNSUPPORTED_CHECK: return ERROR_UNSUPPORTED;
    case LZMA_PROG_ERROR: return ERROR_PARAM;
    default: return ERROR_FAIL;
    }
}

static int run(lzma_stream *s, int in_fd, int out_fd, progress_cb progress)
{
    uint8_t in[1 << 16], out[1 << 16];
    lzma_action action = LZMA_RUN;
    s->next_in = NULL; s->avail_in = 0;
    s->next_out = out; s->avail_out = sizeof out;
    for (;;) {
        if (s->avail_in == 0 && action == LZMA_RUN) {
            ssize_t n = read(in_fd, in, sizeof in);
            if (n < 0) return ERROR_READ;
            s->next_in = in; s->avail_in = (size_t)n;
            if (n == 0) action = LZMA_FINISH;
        }
        lzma_ret r = lzma_code(s, action);
        if (s->avail_out == 0 || r == LZMA_STREAM_END) {
            size_t n = sizeof out - s->avail_out;
            if (n > 0 && write(out_fd, out, n) != (ssize_t)n) return ERROR_WRITE;
            s->next_out = out; s->avail_out = sizeof out;
            if (progress && progress(s->total_in, s->total_out) != 0) return ERROR_PROGRESS;
        }
        if (r == LZMA_STREAM_END) return OK;
        if (r != LZMA_OK) return map_ret(r);
    }
}

int Lzma2FileCompress(intptr_t in_handle, intptr_t out_handle, int threads, progress_cb progress)
{
    lzma_stream s = LZMA_STREAM_INIT;
    lzma_mt mt = { 0 };
    mt.threads = threads < 1 ? 1 : (uint32_t)threads;
    mt.preset = 6;
    mt.check = LZMA_CHECK_CRC64;
    lzma_ret r = lzma_stream_encoder_mt(&s, &mt);
    if (r != LZMA_OK) return map_ret(r);
    int res = run(&s, (int)in_handle, (int)out_handle, progress);
    lzma_end(&s);
    return res;
}

int Lzma2FileUncompress(intptr_t in_handle, intptr_t out_handle, progress_cb progress)
{
    lzma_stream s = LZMA_STREAM_INIT;
    lzma_ret r = lzma_stream_decoder(&s, UINT64_MAX, 0);
    if (r != LZMA_OK) return map_ret(r);
    int res = run(&s, (int)in_handle, (int)out_handle, progress);
    lzma_end(&s);
    return res;
}

int Lzma2FileCompress_H(intptr_t in_handle, intptr_t out_handle, int threads, progress_cb progress)
{
    return Lzma2FileCompress(in_handle, out_handle, threads, progress);
}

int Lzma2FileUncompress_H(intptr_t in_handle, intptr_t out_handle, progress_cb progress)
{
    return Lzma2FileUncompress(in_handle, out_handle, progress);
}
