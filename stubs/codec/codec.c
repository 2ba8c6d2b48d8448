/* Stand-in for codec.dll, the viewer's (044) wrapper over an encoder library, written over FFmpeg's libraries
 * (libavformat, libavcodec, libswscale, libswresample) from its callers:
 *  - AVIMaker (VideoTrackExporter): av_vim_init_encoder opens a video file of the size and bit rate asked, in the
 *    container its name's extension names (AVI when it names none), with that container's own codecs, at 25 frames a
 *    second (the exporter's 1/25 s a frame); the sound file given, if any, is decoded and its audio encoded beside the
 *    frames. av_vim_encode takes one frame as the exporter hands it: 3 bytes a pixel, blue green red, the top row first.
 *    av_vim_close_file writes the rest and closes the file.
 *  - OGGMaker (TrackingPresenter's voice): av_vim_initA opens an Ogg Vorbis file for the microphone's samples (mono,
 *    16000 Hz), av_vim_encodeA encodes that many 16-bit samples (returns how many), av_vim_closeA ends the file.
 *    av_vim_AudioDecodeFileToFile decodes a sound file to the raw samples OGGMaker plays back: mono 16000 Hz, 32-bit
 *    floats read 4 bytes a sample and scaled by 256, so written at 1/256 of full scale.
 * Results: 0 or more on success, an FFmpeg error code (negative) on failure. */
#include <errno.h>
#include <stdio.h>
#include <stdint.h>
#include <string.h>
#include <libavformat/avformat.h>
#include <libavcodec/avcodec.h>
#include <libavutil/audio_fifo.h>
#include <libswscale/swscale.h>
#include <libswresample/swresample.h>

#define FRAME_RATE 25

/* FFmpeg's notes (encoder settings, timestamps) left out; its errors still go to stderr. */
__attribute__((constructor)) static void quiet(void) { av_log_set_level(AV_LOG_ERROR); }

/* An output stream: its encoder, the samples waiting for a whole frame (audio) and the next frame's time. */
typedef struct
{
    AVStream *st;
    AVCodecContext *enc;
    AVFrame *frame;
    AVAudioFifo *fifo;
    int64_t next_pts;
} Output;

/* A sound file read and decoded, resampled to an encoder's format. */
typedef struct
{
    AVFormatContext *fmt;
    AVCodecContext *dec;
    int stream;
    SwrContext *swr;
    AVPacket *pkt;
    AVFrame *frame;
    int done;
} Input;

static int write_packets(AVFormatContext *oc, Output *o, AVFrame *frame)
{
    int ret = avcodec_send_frame(o->enc, frame);
    AVPacket *pkt = av_packet_alloc();
    while (ret >= 0)
    {
        ret = avcodec_receive_packet(o->enc, pkt);
        if (ret == AVERROR(EAGAIN) || ret == AVERROR_EOF) { ret = 0; break; }
        if (ret < 0) break;
        if (!pkt->duration && o->enc->codec_type == AVMEDIA_TYPE_VIDEO) pkt->duration = 1; /* a frame's time: the last is kept */
        av_packet_rescale_ts(pkt, o->enc->time_base, o->st->time_base);
        pkt->stream_index = o->st->index;
        ret = av_interleaved_write_frame(oc, pkt);
    }
    av_packet_free(&pkt);
    return ret;
}

/* Encodes the samples waiting in the stream's fifo, whole frames only unless flushing. */
static int encode_fifo(AVFormatContext *oc, Output *o, int flush)
{
    int size = o->enc->frame_size > 0 ? o->enc->frame_size : 1024;
    while (av_audio_fifo_size(o->fifo) >= size || (flush && av_audio_fifo_size(o->fifo) > 0))
    {
        int n = FFMIN(size, av_audio_fifo_size(o->fifo));
        AVFrame *f = av_frame_alloc();
        f->nb_samples = n;
        f->format = o->enc->sample_fmt;
        f->sample_rate = o->enc->sample_rate;
        av_channel_layout_copy(&f->ch_layout, &o->enc->ch_layout);
        int ret = av_frame_get_buffer(f, 0);
        if (ret >= 0) ret = av_audio_fifo_read(o->fifo, (void **)f->data, n);
        f->pts = o->next_pts;
        o->next_pts += n;
        if (ret >= 0) ret = write_packets(oc, o, f);
        av_frame_free(&f);
        if (ret < 0) return ret;
    }
    return 0;
}

static AVCodecContext *open_audio_encoder(const AVCodec *codec, int sample_rate, int channels, int global_header)
{
    AVCodecContext *c = avcodec_alloc_context3(codec);
    c->sample_fmt = codec->sample_fmts ? codec->sample_fmts[0] : AV_SAMPLE_FMT_FLTP;
    c->sample_rate = sample_rate;
    if (codec->supported_samplerates)
    {
        int ok = 0;
        for (const int *r = codec->supported_samplerates; *r; r++) ok |= *r == sample_rate;
        if (!ok) c->sample_rate = codec->supported_samplerates[0];
    }
    av_channel_layout_default(&c->ch_layout, channels);
    c->time_base = (AVRational){ 1, c->sample_rate };
    c->strict_std_compliance = FF_COMPLIANCE_EXPERIMENTAL;
    if (global_header) c->flags |= AV_CODEC_FLAG_GLOBAL_HEADER;
    if (avcodec_open2(c, codec, NULL) < 0) avcodec_free_context(&c);
    return c;
}

static int add_audio_output(AVFormatContext *oc, Output *o, const AVCodec *codec, int sample_rate, int channels)
{
    if (!codec || !(o->enc = open_audio_encoder(codec, sample_rate, channels, oc->oformat->flags & AVFMT_GLOBALHEADER)))
        return AVERROR_ENCODER_NOT_FOUND;
    o->st = avformat_new_stream(oc, NULL);
    o->st->time_base = o->enc->time_base;
    o->fifo = av_audio_fifo_alloc(o->enc->sample_fmt, o->enc->ch_layout.nb_channels, 1024);
    return avcodec_parameters_from_context(o->st->codecpar, o->enc);
}

static void close_output(Output *o)
{
    avcodec_free_context(&o->enc);
    av_frame_free(&o->frame);
    if (o->fifo) av_audio_fifo_free(o->fifo);
    memset(o, 0, sizeof(*o));
}

static void close_container(AVFormatContext **oc)
{
    if (!*oc) return;
    if (!((*oc)->oformat->flags & AVFMT_NOFILE)) avio_closep(&(*oc)->pb);
    avformat_free_context(*oc);
    *oc = NULL;
}

/* Opens a sound file's best audio stream and its decoder. */
static int open_input(Input *in, const char *filename)
{
    memset(in, 0, sizeof(*in));
    const AVCodec *codec = NULL;
    int ret = avformat_open_input(&in->fmt, filename, NULL, NULL);
    if (ret < 0 || (ret = avformat_find_stream_info(in->fmt, NULL)) < 0 ||
        (ret = in->stream = av_find_best_stream(in->fmt, AVMEDIA_TYPE_AUDIO, -1, -1, &codec, 0)) < 0)
        return ret;
    in->dec = avcodec_alloc_context3(codec);
    avcodec_parameters_to_context(in->dec, in->fmt->streams[in->stream]->codecpar);
    if ((ret = avcodec_open2(in->dec, codec, NULL)) < 0) return ret;
    in->pkt = av_packet_alloc();
    in->frame = av_frame_alloc();
    return 0;
}

/* The input's samples converted to the format, rate and channels given from here on. */
static int convert_input(Input *in, enum AVSampleFormat fmt, int rate, AVChannelLayout *layout)
{
    int ret = swr_alloc_set_opts2(&in->swr, layout, fmt, rate, &in->dec->ch_layout, in->dec->sample_fmt,
                                  in->dec->sample_rate, 0, NULL);
    return ret < 0 ? ret : swr_init(in->swr);
}

static void close_input(Input *in)
{
    avcodec_free_context(&in->dec);
    avformat_close_input(&in->fmt);
    swr_free(&in->swr);
    av_packet_free(&in->pkt);
    av_frame_free(&in->frame);
    memset(in, 0, sizeof(*in));
}

/* The input's next decoded samples, converted, in out (its format, rate and layout set by the caller): how many, 0 at
 * the end (the resampler's last samples given first). */
static int read_input(Input *in, AVFrame *out)
{
    while (!in->done)
    {
        int ret = avcodec_receive_frame(in->dec, in->frame);
        if (ret == AVERROR(EAGAIN))
        {
            if (av_read_frame(in->fmt, in->pkt) < 0) avcodec_send_packet(in->dec, NULL);
            else if (in->pkt->stream_index == in->stream) avcodec_send_packet(in->dec, in->pkt);
            av_packet_unref(in->pkt);
            continue;
        }
        if (ret < 0 && ret != AVERROR_EOF) return ret;
        in->done = ret == AVERROR_EOF;
        AVFrame *o = av_frame_alloc();
        o->format = out->format;
        o->sample_rate = out->sample_rate;
        av_channel_layout_copy(&o->ch_layout, &out->ch_layout);
        ret = swr_convert_frame(in->swr, o, in->done ? NULL : in->frame);
        av_frame_unref(in->frame);
        av_frame_unref(out);
        av_frame_move_ref(out, o);
        av_frame_free(&o);
        if (ret < 0) return ret;
        if (out->nb_samples > 0) return out->nb_samples;
    }
    return 0;
}

/* ---- the video (AVIMaker) ---- */

static AVFormatContext *voc;
static Output vout, vaudio;
static struct SwsContext *sws;
static Input vsound;
static int vwidth, vheight;

static void video_free(void)
{
    close_container(&voc);
    close_output(&vout);
    close_output(&vaudio);
    close_input(&vsound);
    sws_freeContext(sws);
    sws = NULL;
}

/* The sound file's audio encoded until the time given (in the audio encoder's samples), or to its end. */
static int feed_audio(int64_t until, int flush)
{
    int ret = 0;
    AVFrame *f = av_frame_alloc();
    f->format = vaudio.enc->sample_fmt;
    f->sample_rate = vaudio.enc->sample_rate;
    av_channel_layout_copy(&f->ch_layout, &vaudio.enc->ch_layout);
    while ((flush || vaudio.next_pts + av_audio_fifo_size(vaudio.fifo) < until) && (ret = read_input(&vsound, f)) > 0)
        ret = av_audio_fifo_write(vaudio.fifo, (void **)f->extended_data, f->nb_samples);
    av_frame_free(&f);
    if (ret >= 0) ret = encode_fifo(voc, &vaudio, flush);
    if (ret >= 0 && flush) ret = write_packets(voc, &vaudio, NULL);
    return ret;
}

int av_vim_init_encoder(int width, int height, int bit_rate, const char *filename, const char *filenameAudio)
{
    int ret = avformat_alloc_output_context2(&voc, NULL, NULL, filename);
    if (!voc) ret = avformat_alloc_output_context2(&voc, NULL, "avi", filename);
    if (!voc) return ret;
    int global = voc->oformat->flags & AVFMT_GLOBALHEADER;
    const AVCodec *codec = avcodec_find_encoder(voc->oformat->video_codec);
    if (!codec) { video_free(); return AVERROR_ENCODER_NOT_FOUND; }
    AVCodecContext *c = vout.enc = avcodec_alloc_context3(codec);
    c->width = vwidth = width;
    c->height = vheight = height;
    c->bit_rate = bit_rate;
    c->time_base = (AVRational){ 1, FRAME_RATE };
    c->framerate = (AVRational){ FRAME_RATE, 1 };
    c->gop_size = 12;
    c->pix_fmt = codec->pix_fmts ? codec->pix_fmts[0] : AV_PIX_FMT_YUV420P;
    if (global) c->flags |= AV_CODEC_FLAG_GLOBAL_HEADER;
    if ((ret = avcodec_open2(c, codec, NULL)) < 0) { video_free(); return ret; }
    vout.st = avformat_new_stream(voc, NULL);
    vout.st->time_base = c->time_base;
    avcodec_parameters_from_context(vout.st->codecpar, c);
    vout.frame = av_frame_alloc();
    vout.frame->format = c->pix_fmt;
    vout.frame->width = width;
    vout.frame->height = height;
    if ((ret = av_frame_get_buffer(vout.frame, 0)) < 0) { video_free(); return ret; }
    sws = sws_getContext(width, height, AV_PIX_FMT_BGR24, width, height, c->pix_fmt, SWS_BILINEAR, NULL, NULL, NULL);
    if (filenameAudio && voc->oformat->audio_codec != AV_CODEC_ID_NONE)
    {
        if ((ret = open_input(&vsound, filenameAudio)) < 0 ||
            (ret = add_audio_output(voc, &vaudio, avcodec_find_encoder(voc->oformat->audio_codec),
                                    vsound.dec->sample_rate, vsound.dec->ch_layout.nb_channels)) < 0 ||
            (ret = convert_input(&vsound, vaudio.enc->sample_fmt, vaudio.enc->sample_rate, &vaudio.enc->ch_layout)) < 0)
        { video_free(); return ret; }
    }
    if ((!(voc->oformat->flags & AVFMT_NOFILE) && (ret = avio_open(&voc->pb, filename, AVIO_FLAG_WRITE)) < 0) ||
        (ret = avformat_write_header(voc, NULL)) < 0)
    { video_free(); return ret; }
    return 0;
}

int av_vim_encode(const uint8_t *in_buffer)
{
    if (!voc) return AVERROR(EINVAL);
    int ret = av_frame_make_writable(vout.frame);
    if (ret < 0) return ret;
    const uint8_t *src[1] = { in_buffer };
    int stride[1] = { vwidth * 3 };
    sws_scale(sws, src, stride, 0, vheight, vout.frame->data, vout.frame->linesize);
    vout.frame->pts = vout.next_pts++;
    ret = write_packets(voc, &vout, vout.frame);
    if (ret >= 0 && vaudio.enc)
        ret = feed_audio(av_rescale_q(vout.next_pts, vout.enc->time_base, vaudio.enc->time_base), 0);
    return ret;
}

void av_vim_close_file(void)
{
    if (!voc) return;
    write_packets(voc, &vout, NULL);
    if (vaudio.enc) feed_audio(0, 1);
    av_write_trailer(voc);
    video_free();
}

/* ---- the voice (OGGMaker) ---- */

static AVFormatContext *aoc;
static Output aout;

int av_vim_initA(const char *filenameA)
{
    const AVCodec *codec = avcodec_find_encoder_by_name("libvorbis");
    AVDictionary *opts = NULL;
    /* pages of 0.1 s: FFmpeg's Ogg reader cuts the end of a voice held in a single page (1 s by default) */
    av_dict_set(&opts, "page_duration", "100000", 0);
    int ret = avformat_alloc_output_context2(&aoc, NULL, "ogg", filenameA);
    if (!aoc) return ret;
    if ((ret = add_audio_output(aoc, &aout, codec ? codec : avcodec_find_encoder(AV_CODEC_ID_VORBIS), 16000, 1)) < 0 ||
        (ret = avio_open(&aoc->pb, filenameA, AVIO_FLAG_WRITE)) < 0 || (ret = avformat_write_header(aoc, &opts)) < 0)
    {
        close_output(&aout);
        close_container(&aoc);
    }
    av_dict_free(&opts);
    return ret < 0 ? ret : 0;
}

/* length 16-bit samples (mono); the Vorbis encoder takes them as floats (one plane). */
int av_vim_encodeA(const int16_t *samples_buf, int length)
{
    if (!aoc) return AVERROR(EINVAL);
    float f[1024];
    for (int i = 0; i < length; i += 1024)
    {
        int n = FFMIN(1024, length - i);
        for (int k = 0; k < n; k++) f[k] = samples_buf[i + k] / 32768.0f;
        void *planes[1] = { f };
        av_audio_fifo_write(aout.fifo, planes, n);
    }
    int ret = encode_fifo(aoc, &aout, 0);
    return ret < 0 ? ret : length;
}

void av_vim_closeA(void)
{
    if (!aoc) return;
    encode_fifo(aoc, &aout, 1);
    write_packets(aoc, &aout, NULL);
    av_write_trailer(aoc);
    close_output(&aout);
    close_container(&aoc);
}

int av_vim_AudioDecodeFileToFile(const char *inFilename, const char *outFilename)
{
    Input in;
    AVChannelLayout mono = AV_CHANNEL_LAYOUT_MONO;
    int ret = open_input(&in, inFilename);
    if (ret >= 0) ret = convert_input(&in, AV_SAMPLE_FMT_FLT, 16000, &mono);
    FILE *out = ret >= 0 ? fopen(outFilename, "wb") : NULL;
    if (ret >= 0 && !out) ret = AVERROR(errno);
    AVFrame *f = av_frame_alloc();
    f->format = AV_SAMPLE_FMT_FLT;
    f->sample_rate = 16000;
    av_channel_layout_copy(&f->ch_layout, &mono);
    while (out && (ret = read_input(&in, f)) > 0)
    {
        float *s = (float *)f->data[0];
        for (int i = 0; i < f->nb_samples; i++) s[i] /= 256.0f;
        fwrite(s, sizeof(float), f->nb_samples, out);
    }
    if (out) fclose(out);
    av_frame_free(&f);
    close_input(&in);
    return ret < 0 ? ret : 0;
}
