/* Stand-in for VideoDecoder.dll, the native Ogg Theora decoder that src/Video/VideoDecoder.cs calls
   through P/Invoke. It has only the five calls the game makes, and does the work with libogg and
   libtheora's legacy API (theora.h), whose theora_info the game's TheoraInfo class mirrors. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ogg/ogg.h>
#include <theora/theora.h>

typedef struct {
	FILE *file;
	ogg_sync_state sync;
	ogg_stream_state stream;
	theora_info info;
	theora_comment comment;
	theora_state state;
	yuv_buffer yuv;
	int frames;
} VideoStream;

/* Reads the next page of the file into the sync layer; 0 at the end of the file. */
static int NextPage(VideoStream *v, ogg_page *page)
{
	while (ogg_sync_pageout(&v->sync, page) != 1)
	{
		char *buffer = ogg_sync_buffer(&v->sync, 4096);
		size_t n = fread(buffer, 1, 4096, v->file);
		if (n == 0)
			return 0;
		ogg_sync_wrote(&v->sync, (long)n);
	}
	return 1;
}

/* Finds the Theora stream among the first pages and reads its three header packets; the data
   packets that follow stay queued in the stream for ReadNextFrame. */
static int ReadHeaders(VideoStream *v)
{
	ogg_page page;
	ogg_packet packet;
	int headers = 0;
	int found = 0;

	while (headers < 3)
	{
		if (found && ogg_stream_packetout(&v->stream, &packet) > 0)
		{
			if (theora_decode_header(&v->info, &v->comment, &packet) != 0)
				return 0;
			headers++;
			continue;
		}
		if (!NextPage(v, &page))
			return 0;
		if (!found && ogg_page_bos(&page))
		{
			ogg_stream_init(&v->stream, ogg_page_serialno(&page));
			ogg_stream_pagein(&v->stream, &page);
			if (ogg_stream_packetpeek(&v->stream, &packet) > 0 && theora_decode_header(&v->info, &v->comment, &packet) == 0)
			{
				ogg_stream_packetout(&v->stream, &packet);
				headers = 1;
				found = 1;
			}
			else
			{
				ogg_stream_clear(&v->stream);
			}
		}
		else if (found)
		{
			ogg_stream_pagein(&v->stream, &page);
		}
	}
	return 1;
}

void *OpenVideoStream(const char *fileName)
{
	VideoStream *v = calloc(1, sizeof(VideoStream));
	int streamOpen;

	v->file = fopen(fileName, "rb");
	if (v->file == NULL)
	{
		free(v);
		return NULL;
	}
	ogg_sync_init(&v->sync);
	theora_info_init(&v->info);
	theora_comment_init(&v->comment);
	streamOpen = ReadHeaders(v);
	if (!streamOpen || theora_decode_init(&v->state, &v->info) != 0)
	{
		if (v->stream.body_data != NULL)
			ogg_stream_clear(&v->stream);
		theora_comment_clear(&v->comment);
		theora_info_clear(&v->info);
		ogg_sync_clear(&v->sync);
		fclose(v->file);
		free(v);
		return NULL;
	}
	return v;
}

void CloseVideoStream(void *handle)
{
	VideoStream *v = handle;

	theora_clear(&v->state);
	ogg_stream_clear(&v->stream);
	theora_comment_clear(&v->comment);
	theora_info_clear(&v->info);
	ogg_sync_clear(&v->sync);
	fclose(v->file);
	free(v);
}

/* Decodes the next frame of the Theora stream; returns its number, counted from 1, or 0 after the
   last frame. */
int ReadNextFrame(void *handle)
{
	VideoStream *v = handle;
	ogg_page page;
	ogg_packet packet;

	for (;;)
	{
		if (ogg_stream_packetout(&v->stream, &packet) > 0)
		{
			if (theora_decode_packetin(&v->state, &packet) == 0 && theora_decode_YUVout(&v->state, &v->yuv) == 0)
				return ++v->frames;
			continue;
		}
		if (!NextPage(v, &page))
			return 0;
		if (ogg_page_serialno(&page) == v->stream.serialno)
			ogg_stream_pagein(&v->stream, &page);
	}
}

theora_info *GetTheoraInfo(void *handle)
{
	VideoStream *v = handle;

	return &v->info;
}

static unsigned char Clamp(int x)
{
	return x < 0 ? 0 : x > 255 ? 255 : (unsigned char)x;
}

/* Writes the last decoded frame, info.width x info.height pixels of three bytes each, top row first,
   into buffer, converted from Y'CbCr (ITU-R BT.601, video range). Each pixel is laid out as the
   game's Format24bppRgb bitmap reads it: blue, green, red. Returns 0 when no frame has been read. */
int ConvertFrameToRGB888(void *handle, unsigned char *buffer)
{
	VideoStream *v = handle;
	yuv_buffer *yuv = &v->yuv;
	int width = (int)v->info.width;
	int height = (int)v->info.height;
	int x, y;

	if (v->frames == 0)
		return 0;
	for (y = 0; y < height; y++)
	{
		unsigned char *luma = yuv->y + y * yuv->y_stride;
		int cy = y * yuv->uv_height / yuv->y_height;
		unsigned char *cb = yuv->u + cy * yuv->uv_stride;
		unsigned char *cr = yuv->v + cy * yuv->uv_stride;
		unsigned char *out = buffer + (size_t)y * width * 3;

		for (x = 0; x < width; x++)
		{
			int cx = x * yuv->uv_width / yuv->y_width;
			int c = 298 * (luma[x] - 16);
			int d = cb[cx] - 128;
			int e = cr[cx] - 128;

			out[3 * x] = Clamp((c + 516 * d + 128) >> 8);
			out[3 * x + 1] = Clamp((c - 100 * d - 208 * e + 128) >> 8);
			out[3 * x + 2] = Clamp((c + 409 * e + 128) >> 8);
		}
	}
	return 1;
}
