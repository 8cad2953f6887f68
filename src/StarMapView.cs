/*
 * Scroll directions as combinable bit flags and as sequential indices.
 */
using Armada2526.CoreGame;

namespace Armada2526
{
    enum ScrollDirBits
    {
        NONE    = 0x00,
        LEFT    = 0x01,
        RIGHT   = 0x02,
        UP      = 0x04,
        DOWN    = 0x08
    }

    enum ScrollDir
    {
        LEFT = 0,
        RIGHT,
        UP,
        DOWN,
        /// <summary>
        /// Equals the direction count, four.
        /// </summary>
        MAX
    }
}
