/*
 * Saves numbered PNG screenshots of a control's client area, grouped into series. StartNewSeries
 * picks a series number not yet used by files on disk and resets the frame count. CaptureWindow
 * then writes one frame per call, named from the base name, series and frame. EndSeries closes the
 * series by moving to the next number. All state is static, so only one series is tracked at a
 * time.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms; 
using System.IO;

namespace Cydato
{
    static class ScreenCapture
    {
        public static string baseFileName = "series";
        public static int seriesNumber = 1;
        public static int frameNumber;

        public static bool Active
        {
            get;
            private set;
        }

        /// <summary>
        /// Resetting seriesNumber makes the next StartNewSeries search for a free number from 1
        /// under the new name.
        /// </summary>
        public static void SetBaseName(string s)
        {
            baseFileName = s;
            seriesNumber = 1;
        }

        /// <summary>
        /// Example: base "series", series 2 and frame 7 give "series_2_F00007.png". The frame
        /// number advances even when the capture or the save fails. Save errors are discarded, and
        /// the bitmap is disposed either way.
        /// </summary>
        public static void CaptureWindow(Control c)
        {
            string filename = baseFileName + "_" + seriesNumber + "_F" + String.Format("{0:D5}", frameNumber) + ".png"; 
            frameNumber++;

            Bitmap bmp = GetWindow(c);
            if (bmp == null) return;

            try
            {
                bmp.Save(filename);
            }
            catch (Exception)
            {
            }
            finally
            {
                bmp.Dispose();
            }
        }

        public static void StartNewSeries()
        {
            FindFirstFreeSeriesNumber();
            frameNumber = 0;
            Active = true;
        }

        public static void EndSeries()
        {
            Active = false;
            // Incrementing here makes the next StartNewSeries begin its search above the series
            // that just ended.
            seriesNumber++;
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "BitBlt")]
        static extern bool BitBlt(IntPtr hdcDest, int nXDest, int nYDest,
            int nWidth, int nHeight, IntPtr hdcSrc,
            int nXSrc, int nYSrc, int dwRop);

        /// <summary>
        /// Copies the control's client area into a new bitmap of the same size by calling BitBlt
        /// between the two device contexts. Returns null if any step throws; otherwise the caller
        /// owns the bitmap and must dispose it.
        /// </summary>
        public static Bitmap GetWindow(Control c)
        {
            Bitmap rtnImg = null;
            Graphics grSrc = null;
            Graphics grDest = null;
            try
            {
                grSrc = c.CreateGraphics();

                rtnImg = new Bitmap(
                    c.ClientRectangle.Width,
                    c.ClientRectangle.Height, grSrc);

                grDest = Graphics.FromImage(rtnImg);

                IntPtr hdcSrc = grSrc.GetHdc();
                IntPtr hdcDest = grDest.GetHdc();

                BitBlt(hdcDest, 0, 0,
                    c.ClientRectangle.Width,
                    c.ClientRectangle.Height,
                    hdcSrc, 0, 0, 0xCC0020);

                // Both device contexts are released here, before the Graphics objects that gave
                // them are disposed in finally.
                grSrc.ReleaseHdc(hdcSrc);
                grDest.ReleaseHdc(hdcDest);
            }
            catch
            {
                if (rtnImg != null) rtnImg.Dispose();
                rtnImg = null;
            }
            finally
            {
                if (grDest != null) grDest.Dispose();
                if (grSrc != null) grSrc.Dispose();
            }
            return rtnImg;
        }

        /// <summary>
        /// Lists the matching files once. It then raises seriesNumber from its current value, not
        /// from 1, until no listed file name starts with base_N.
        /// </summary>
        private static void FindFirstFreeSeriesNumber()
        {
            string root = Path.GetFileNameWithoutExtension(baseFileName);
            // Path.GetDirectoryName gives an empty string when baseFileName has no directory part,
            // and Directory.GetFiles rejects an empty path, so the current directory is used then.
            string dir = Path.GetDirectoryName(baseFileName);
            string[] fileList = Directory.GetFiles(String.IsNullOrEmpty(dir) ? "." : dir,
                root + "*.*");
            while (true)
            {
                string start = Path.GetFileName(baseFileName) + "_" + seriesNumber;
                // This is a prefix test on file names, so series 1 also matches files of series
                // 10, 11 and so on.
                if (Array.Find(fileList, delegate(string x) { return Path.GetFileName(x).StartsWith(start); }) == null)
                    break;

                seriesNumber++;
            }
        }
    }
}
