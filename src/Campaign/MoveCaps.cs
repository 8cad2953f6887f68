/*
 * Packs a ship's or fleet's movement abilities into one byte: its speed, its dust navigation
 * level, and whether wormhole transit is fast. The constructors reduce a group of ships or ship
 * types to its weakest member. They raise the dust level to the owning player's level when that is
 * higher, and they take the fast-wormhole flag from the player. Every constructor then calls
 * SetInfo, which is the only code that writes the byte. The getters and GetWormholeTransitCost
 * read fields back out of that byte, and Equals and GetHashCode use the whole byte, so two
 * instances are equal only when all three fields match.
 */
using System;
using System.Collections.Generic;

using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.Campaign
{
    /// <summary>
    /// A data type that stores information about how fast/skilled a fleet
    /// is at navigating the current context.
    /// </summary>
    /// <remarks>
    /// This should be immutable
    /// </remarks>
    [Serializable]
    class MoveCaps
    {
        /// <summary>
        /// Layout of info: bits 0-4 hold the speed, bit 5 holds the fast-wormhole flag, and bits
        /// 6-7 hold the dust level plus one, so levels -1 to 2 are stored as 0 to 3.
        /// </summary>
        private const int speedMask = 0x1f;
        private const int levelMask = 0xc0;
        private const int levelShift = 6;
        private const int maxSpeed = 31;
        private const int maxLevel = 2;

        //Stores stuff compactly.
        private byte info;
        private const byte fastWormholesBit = 0x20;



        public MoveCaps(int speed, int dustNavigationLevel)
        {
            SetInfo(speed, dustNavigationLevel, false);
        }

        public MoveCaps(IEnumerable<Ship> ships, Player p)
        {
            // Both values start at int.MaxValue so that the first ship replaces them; with no
            // ships they stay there and SetInfo caps them to speed 31 and level 2.
            int speed = int.MaxValue;
            int level = int.MaxValue;
            foreach (Ship s in ships)
            {
                if (s.Type.Speed < speed)
                    speed = s.Type.Speed;
                int tmpLvl = s.Type.Capabilities.CapabilityLevel(CapabilityType.DustNavigation);
                if (tmpLvl < level)
                    level = tmpLvl;
            }


            // The player's dust level can only raise the group's level, never lower it.
            if (p.Capabilities.CapabilityLevel(CapabilityType.DustNavigation) > level)
                level = p.Capabilities.CapabilityLevel(CapabilityType.DustNavigation);

            bool fastWormholes = p.Capabilities.HasCapability(CapabilityType.FastWormholes);

            SetInfo(speed, level, fastWormholes);
        }

        public MoveCaps(IEnumerable<ShipType> shipTypes, Player p)
        {
            int speed = int.MaxValue;
            int level = int.MaxValue;
            foreach (ShipType s in shipTypes)
            {
                if (s.Speed < speed)
                    speed = s.Speed;
                int tmpLvl = s.Capabilities.CapabilityLevel(CapabilityType.DustNavigation);
                if (tmpLvl < level)
                    level = tmpLvl;
            }


            if (p.Capabilities.CapabilityLevel(CapabilityType.DustNavigation) > level)
                level = p.Capabilities.CapabilityLevel(CapabilityType.DustNavigation);

            bool fastWormholes = p.Capabilities.HasCapability(CapabilityType.FastWormholes);

            SetInfo(speed, level, fastWormholes);
        }

        public MoveCaps(Ship s)
            : this(s.Type, s.ControlPlayer)
        { }


        /// <summary>
        /// The single-type case uses the same rules as the group constructors, with that one type
        /// as the weakest member.
        /// </summary>
        public MoveCaps(ShipType st, Player p)
        {
            int speed = st.Speed;
            int level = st.Capabilities.CapabilityLevel(CapabilityType.DustNavigation);


            if (p.Capabilities.CapabilityLevel(CapabilityType.DustNavigation) > level)
                level = p.Capabilities.CapabilityLevel(CapabilityType.DustNavigation);

            bool fastWormholes = p.Capabilities.HasCapability(CapabilityType.FastWormholes);

            SetInfo(speed, level, fastWormholes);
        }

        #region SetInfo

        public int Speed
        {
            get
            {
                return info & speedMask;
            }
        }

        public int DustNavigationLevel
        {
            get
            {
                // Removes the +1 offset that SetInfo added, so a stored 0 reads as level -1.
                return ((info & levelMask) >> levelShift) - 1;
            }
        }

        #endregion

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is MoveCaps))
                return false;

            return info == ((MoveCaps)obj).info;
        }

        public override int GetHashCode()
        {
            return info;
        }

        #region SetInfo

        private void SetInfo(int speed, int level, bool fastWormholes)
        {
            // Speed is capped at 31 and level at 2 so neither spills into the other fields;
            // a level below -1 still spills past the byte and is cut off by the cast.
            speed = Math.Min(speed, maxSpeed);
            level = Math.Min(level, maxLevel);
            // Example: speed 12 and level 1 give (2 << 6) | 12 = 0x8C; Speed reads back 12, and
            // DustNavigationLevel reads (0x80 >> 6) - 1 = 1.
            info = (byte)(((level + 1) << levelShift) | speed);

            if (fastWormholes)
                info |= fastWormholesBit;
        }

        #endregion

        /// <summary>
        /// Returns a multiplier of 0.25 when the fast-wormhole bit is set and 1 otherwise.
        /// </summary>
        public float GetWormholeTransitCost()
        {
            if ((info & fastWormholesBit) > 0)
                return .25f;

            return 1.0f;
        }
    }
}
