/*
 * P/Invoke bindings to a native VideoDecoder.dll for reading a video stream frame by frame through
 * an opaque handle, together with managed mirrors of the native Theora info structure and its
 * enums. OpenVideoStream returns the handle, which the other calls take and CloseVideoStream
 * releases.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Video
{
    internal class VideoDecoder
    {
        /// <summary>
        /// CharSet.Auto lets the platform choose how the file name string is marshaled.
        /// </summary>
        [DllImport("VideoDecoder.dll", EntryPoint = "OpenVideoStream", CharSet = CharSet.Auto)]
        public static extern IntPtr OpenVideoStream(string fileName);

        [DllImport("VideoDecoder.dll", EntryPoint = "CloseVideoStream")]
        public static extern void CloseVideoStream(IntPtr handle);

        [DllImport("VideoDecoder.dll", EntryPoint = "ReadNextFrame")]
        public static extern int ReadNextFrame(IntPtr handle);

        [DllImport("VideoDecoder.dll", EntryPoint = "GetTheoraInfo")]
        public static extern IntPtr GetTheoraInfo(IntPtr handle);

        [DllImport("VideoDecoder.dll", EntryPoint = "ConvertFrameToRGB888")]
        public static extern int ConvertFrameToRGB888(IntPtr handle, IntPtr buffer);

        public static Bitmap GetNextBitmap(IntPtr handle)
        {
            // When ReadNextFrame returns 0, the method returns null.
            if (ReadNextFrame(handle) == 0)
                return null;

            return null;
        }

        /// <summary>
        /// With sequential layout, the field order and types set the memory layout, so reordering
        /// fields or changing their types would misread the native data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class TheoraInfo
        {
            public uint width;
            public uint height;
            public uint frame_width;
            public uint frame_height;
            public uint offset_x;
            public uint offset_y;
            public uint fps_numerator;
            public uint fps_denominator;
            public uint aspect_numerator;
            public uint aspect_denominator;
            public TheoraColorSpace colorspace;
            public int target_bitrate;
            public int quality;
            public int quick_p;
            public byte version_major;
            public byte version_minor;
            public byte version_subminor;
            /// <summary>
            /// This field is private and has no other use here than holding its place in the
            /// layout.
            /// </summary>
            private IntPtr codec_setup;
            public int dropframes_p;
            public int keyframe_auto_p;
            public uint keyframe_frequency;
            public uint keyframe_frequency_force;
            public uint keyframe_data_target_bitrate;
            public int keyframe_auto_threshold;
            public uint keyframe_mindistance;
            public int noise_sensitivity;
            public int sharpness;
            public TheoraPixelFormat pixelformat;
        }

        /// <summary>
        /// The enum is backed by int so its size matches the int-sized field in the native layout.
        /// </summary>
        public enum TheoraColorSpace : int
        {
            OC_CS_UNSPECIFIED = 0,
            OC_CS_ITU_REC_470M = 1,
            OC_CS_ITU_REC_470BG = 2,
            OC_CS_NSPACES = 3,
        }

        public enum TheoraPixelFormat : int
        {
            OC_PF_420 = 0,
            OC_PF_RSVD = 1,
            OC_PF_422 = 2,
            OC_PF_444 = 3,
        }
    }
}
