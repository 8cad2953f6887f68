/*
 * Immutable pairing of a map position with an integer level; both are fixed at construction
 * because the setters are private.
 */
using System;
using SPos = Armada2526.CoreTypes.SPos;

namespace Armada2526.Campaign
{
    [Serializable]
    class Teleport
    {
        public Teleport (SPos pos, int level)
        {
            Pos = pos;
            Level = level;
        }

        public SPos Pos
        {
            get;
            private set;
        }

        public int Level
        {
            get;
            private set;
        }
    }
}
