/* Stand-in for the native SymeZa.ALAC.dll: the Apple Lossless (ALAC) codec that 008's ALACWrapper
 * (Rtp/Audio/ALAC.cs, decode) and 009's ALACWrapper (encode) call, with the same entry points, handing
 * the work on to FFmpeg's libavcodec. One encoder and one decoder for the process, as the callers'
 * alac_init()/alac_free() without arguments imply: every alac_init() is matched by an alac_free(), and
 * the codecs close with the last one. Packets are AirTunes' 352 frames of 16-bit stereo at 44.1 kHz,
 * interleaved little-endian PCM, with the ALAC parameters of the SDP's
 * "a=fmtp:96 352 0 16 40 10 14 2 255 0 0 44100". Each entry point returns 0 on success. */
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <libavcodec/avcodec.h>

#define FRAMES 352
#define CHANNELS 2
/* The size of 009's output buffer. */
#define ENCODED_MAX 3521

/* The fmtp parameters as ALAC's magic cookie: an 'alac' atom holding frame length, compatible version,
 * bit depth, rice history mult, initial history, limit, channels, max run, max frame bytes, average bit
 * rate and sample rate, big-endian. */
static const uint8_t kCookie[36] = {
	0, 0, 0, 36, 'a', 'l', 'a', 'c', 0, 0, 0, 0,
	0, 0, FRAMES >> 8, FRAMES & 0xff, 0, 16, 40, 10, 14, CHANNELS, 0, 255,
	0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0xac, 0x44
};

static pthread_mutex_t sLock = PTHREAD_MUTEX_INITIALIZER;
static int sUsers;
static AVCodecContext *sEncoder, *sDecoder;
static AVFrame *sFrame;
static AVPacket *sPacket;

static void close_codecs(void)
{
	avcodec_free_context(&sEncoder);
	avcodec_free_context(&sDecoder);
	av_frame_free(&sFrame);
	av_packet_free(&sPacket);
}

static AVCodecContext *open_codec(const AVCodec *codec)
{
	AVCodecContext *context = codec ? avcodec_alloc_context3(codec) : NULL;
	if (!context)
		return NULL;
	context->sample_rate = 44100;
	context->sample_fmt = AV_SAMPLE_FMT_S16P;
	av_channel_layout_default(&context->ch_layout, CHANNELS);
	if (av_codec_is_decoder(codec)) {
		context->extradata = av_mallocz(sizeof kCookie + AV_INPUT_BUFFER_PADDING_SIZE);
		if (context->extradata) {
			memcpy(context->extradata, kCookie, sizeof kCookie);
			context->extradata_size = sizeof kCookie;
		}
	}
	if (avcodec_open2(context, codec, NULL) < 0)
		avcodec_free_context(&context);
	return context;
}

uint32_t alac_init(void)
{
	uint32_t result = 0;
	pthread_mutex_lock(&sLock);
	if (sUsers == 0) {
		sEncoder = open_codec(avcodec_find_encoder(AV_CODEC_ID_ALAC));
		sDecoder = open_codec(avcodec_find_decoder(AV_CODEC_ID_ALAC));
		sFrame = av_frame_alloc();
		sPacket = av_packet_alloc();
		if (!sEncoder || !sDecoder || !sFrame || !sPacket) {
			close_codecs();
			result = 1;
		} else {
			/* libavcodec's ALAC encoder takes frames of any length up to its default (4096), each
			 * with its length in its header; a 352-frame packet is a whole frame, not a last one. */
			sEncoder->frame_size = FRAMES;
		}
	}
	if (result == 0)
		sUsers++;
	pthread_mutex_unlock(&sLock);
	return result;
}

void alac_free(void)
{
	pthread_mutex_lock(&sLock);
	if (sUsers > 0 && --sUsers == 0)
		close_codecs();
	pthread_mutex_unlock(&sLock);
}

/* Encodes one packet of FRAMES frames from sampleBuffer into outBuffer; *outNumBytes is the ALAC
 * packet's length. */
uint32_t encode_frame(const uint8_t *sampleBuffer, uint8_t *outBuffer, int32_t *outNumBytes)
{
	uint32_t result = 1;
	pthread_mutex_lock(&sLock);
	if (sEncoder) {
		sFrame->nb_samples = FRAMES;
		sFrame->format = AV_SAMPLE_FMT_S16P;
		av_channel_layout_copy(&sFrame->ch_layout, &sEncoder->ch_layout);
		if (av_frame_get_buffer(sFrame, 0) == 0) {
			const int16_t *in = (const int16_t *)sampleBuffer;
			for (int i = 0; i < FRAMES; i++)
				for (int c = 0; c < CHANNELS; c++)
					((int16_t *)sFrame->data[c])[i] = in[i * CHANNELS + c];
			if (avcodec_send_frame(sEncoder, sFrame) == 0 &&
				avcodec_receive_packet(sEncoder, sPacket) == 0) {
				if (sPacket->size <= ENCODED_MAX) {
					memcpy(outBuffer, sPacket->data, sPacket->size);
					*outNumBytes = sPacket->size;
					result = 0;
				}
				av_packet_unref(sPacket);
			}
			av_frame_unref(sFrame);
		}
	}
	pthread_mutex_unlock(&sLock);
	return result;
}

/* Decodes the ALAC packet of numSamples bytes in sampleBuffer into outBuffer. On entry *outNumSamples
 * is outBuffer's size in bytes, as 008 sets it; on return, the number of frames written. */
uint32_t decode_frame(const uint8_t *sampleBuffer, uint32_t numSamples, uint8_t *outBuffer, uint32_t *outNumSamples)
{
	uint32_t result = 1;
	pthread_mutex_lock(&sLock);
	if (sDecoder && av_new_packet(sPacket, (int)numSamples) == 0) {
		memcpy(sPacket->data, sampleBuffer, numSamples);
		if (avcodec_send_packet(sDecoder, sPacket) == 0 &&
			avcodec_receive_frame(sDecoder, sFrame) == 0) {
			uint32_t frames = (uint32_t)sFrame->nb_samples;
			if (frames > *outNumSamples / (CHANNELS * 2))
				frames = *outNumSamples / (CHANNELS * 2);
			int16_t *out = (int16_t *)outBuffer;
			for (uint32_t i = 0; i < frames; i++)
				for (int c = 0; c < CHANNELS; c++)
					out[i * CHANNELS + c] = ((const int16_t *)sFrame->data[c])[i];
			*outNumSamples = frames;
			av_frame_unref(sFrame);
			result = 0;
		}
		av_packet_unref(sPacket);
	}
	pthread_mutex_unlock(&sLock);
	return result;
}
