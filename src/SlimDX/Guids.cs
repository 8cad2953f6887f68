/*
 * Exposes one fixed Guid value as a public static field.
 */
using System;
using SlimDX.Direct3D9;
using SlimDX;

namespace Armada2526.SlimDX
{
    class Guids
    {
        public Guids()
        {
        }

        public static Guid TemplateMesh = new Guid(0x3d82ab44, 0x62da, 0x11cf, 0xab, 0x39, 0x00, 0x20, 0xaf, 0x71, 0xe4, 0x33);
    }
}
