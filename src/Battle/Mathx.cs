using System;

namespace Armada2526.Battle
{
    /// <summary>
    /// Angle constants used by the battle code.
    /// </summary>
    static class Mathx
    {
        /// <summary>
        /// A full turn in radians.
        /// </summary>
        public const double TwoPI = Math.PI * 2.0;
    }
}
