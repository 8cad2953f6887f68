/*
 * Builds a coarse grid over the game map in which each cell adds up, per player, the threat
 * strength of every fleet that could reach it within a few turns, then answers strength queries
 * for a map position. CreateSectorMap must run before either lookup, since the static grid is only
 * allocated there, and each call rebuilds it from the current fleet list. Cells are created
 * lazily, so a null cell means no fleet influence and reads as zero.
 */
using System.Collections.Generic;

using Cydato;

using Armada2526.CampaignAI;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;

namespace Armada2526.CampaignAI
{
    class SectorMap
    {
        class SectorMapEntry
        {
            public SectorMapEntry(int x, int y)
            {
                Coords = new SPos(x, y);
            }

            public void AddStrength(Player p, float s)
            {
                var o = PlayerStrengths.Find(x => x.first == p);
                if (o == null)
                {
                    o = new Pair<Player, float>(p, 0.0f);
                    PlayerStrengths.Add(o);
                }
                o.second += s;
            }

            public float GetPlayerStrength(Player p)
            {
                var o = PlayerStrengths.Find(x => x.first == p);
                return (o == null) ? 0.0f : o.second;
            }

            /// <summary>
            /// Sums the strength of every other player listed in this cell that Game.Diplomacy
            /// reports as at war with p; players not at war with p, and p itself, add nothing.
            /// </summary>
            public float GetPlayerEnemyStrength(Player p)
            {
                float v = 0.0f;
                foreach (var o in PlayerStrengths)
                {
                    if (o.first == p)
                        continue;
                    if (Game.Diplomacy.AtWar(p, o.first))
                        v += o.second;
                }
                return v;
            }

            public SPos Coords { get; private set; }
            
            List<Pair<Player, float>> PlayerStrengths = new List<Pair<Player, float>>();
        }

        const int sectorSize = 16;
        const int fleetInfluenceTurns = 4;

        static SectorMapEntry[,] sectorMap;
        static int sectorMapWidth;
        static int sectorMapHeight;

        public static void CreateSectorMap()
        {
            // Rounds up so a partial strip at the map edge still gets a cell; for example a width
            // of 100 gives 7 columns.
            sectorMapWidth = Utils.DivideRoundingUp((int)Game.sMap.Width, sectorSize);
            sectorMapHeight = Utils.DivideRoundingUp((int)Game.sMap.Height, sectorSize);

            sectorMap = new SectorMapEntry[sectorMapWidth, sectorMapHeight];

            foreach (var fl in Campaign.Fleet.FleetList)
            {
                if (fl.NumShips != 0 && fl.OnFleetMap)
                {
                    int speed = fl.MoveCaps.Speed;
                    // The reach box spans speed times four turns each way, in sector units; for a
                    // fleet at X=40 with speed 5, (40-20)/16=1 and (40+20)/16=3, so it covers
                    // columns 1 to 3.
                    int minX = (fl.Pos.X - speed * fleetInfluenceTurns) / sectorSize;
                    int maxX = (fl.Pos.X + speed * fleetInfluenceTurns) / sectorSize;
                    int minY = (fl.Pos.Y - speed * fleetInfluenceTurns) / sectorSize;
                    int maxY = (fl.Pos.Y + speed * fleetInfluenceTurns) / sectorSize;

                    // Clamping keeps the box inside the grid for fleets near the map edges.
                    Utils.ClampMin(ref minX, 0);
                    Utils.ClampMin(ref minY, 0);
                    Utils.ClampMax(ref maxX, sectorMapWidth - 1);
                    Utils.ClampMax(ref maxY, sectorMapHeight - 1);

                    for (int i = minY; i <= maxY; i++)
                    {
                        for (int j = minX; j <= maxX; j++)
                        {
                            if (sectorMap[j, i] == null)
                                sectorMap[j, i] = new SectorMapEntry(j, i);

                            float s = MilitaryManager.CalculateFleetThreatStrengthAA(fl);
                            sectorMap[j, i].AddStrength(fl.Player, s);
                        }
                    }
                }
            }
        }

        public static float GetPlayerStrength(Player p, SPos pos)
        {
            // pos is turned into a cell index by integer division, so it must lie inside the map.
            SectorMapEntry sme = sectorMap[pos.X / sectorSize, pos.Y / sectorSize];
            return (sme == null) ? 0.0f : sme.GetPlayerStrength(p);
        }

        public static float GetPlayerEnemyStrength(Player p, SPos pos)
        {
            SectorMapEntry sme = sectorMap[pos.X / sectorSize, pos.Y / sectorSize];
            return (sme == null) ? 0.0f : sme.GetPlayerEnemyStrength(p);
        }
    }
}
