using System.Windows.Forms;

using SlimDX;
using SlimDX.Direct3D9;
using SlimDX.Windows;

namespace SlimDX.SampleFramework
{
    /// <summary>
    /// Extracts bit depths from a <see cref="Format"/>.
    /// </summary>
    static class BitExtractor
    {
        /// <summary>
        /// Gets the number of depth bits the format has.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <returns>The number of depth bits the format has.</returns>
        public static int GetDepthBits(Format format)
        {
            // Formats not listed here give 0, so 0 cannot tell an unknown format from one with no
            // depth component.
            switch (format)
            {
                case Format.D32:
                case Format.D32SingleLockable:
                    return 32;
                case Format.D24S8:
                // Padding (X) bits are not counted, so D24X8 and D24X4S4 both report 24.
                case Format.D24X8:
                case Format.D24X4S4:
                case Format.D24SingleS8:
                    return 24;
                // Lockable variants report the same depth as their plain forms.
                case Format.D16Lockable:
                case Format.D16:
                    return 16;
                case Format.D15S1:
                    return 15;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Gets the number of stencil bits the format has.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <returns>The number of stencil bits the format has.</returns>
        public static int GetStencilBits(Format format)
        {
            // Only stencil bits are counted, so the X padding in D24X8 yields 0.
            switch (format)
            {
                case Format.D15S1:
                    return 1;
                case Format.D24X4S4:
                    return 4;
                case Format.D24S8:
                case Format.D24SingleS8:
                    return 8;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Gets the number of color bits the format has.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <returns>the number of color bits the format has.</returns>
        public static int GetColorBits(Format format)
        {
            // This returns the width of the narrowest colour channel, with alpha excluded. For
            // example, R5G6B5 gives 5 rather than 6, and A8R3G3B2 gives 2.
            switch (format)
            {
                case Format.R8G8B8:
                case Format.A8R8G8B8:
                case Format.X8R8G8B8:
                case Format.A8B8G8R8:
                    return 8;
                case Format.R5G6B5:
                case Format.X1R5G5B5:
                case Format.A1R5G5B5:
                    return 5;
                case Format.A4R4G4B4:
                case Format.X4R4G4B4:
                    return 4;
                case Format.R3G3B2:
                case Format.A8R3G3B2:
                    return 2;
                // The 2 alpha bits are ignored here, so both formats give 10.
                case Format.A2B10G10R10:
                case Format.A2R10G10B10:
                    return 10;
                case Format.A16B16G16R16:
                    return 16;
                default:
                    return 0;
            }
        }
    }
}
