using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Cydato;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Campaign;

namespace Armada2526.CampaignAI
{
    static class AIHelper
    {
        // Enumerate the stars that lie inside the player's movement areas.
        public static IEnumerable StarsInRange(Player p)
        {
            foreach (MoveMask.Area a in p.MovementMask.Areas)
            {
                foreach (Star t in Game.sMap.StarsInRectangle(a.bounds))
                {
                    if (p.MovementMask.GetMoveArea(t.Pos) == a.tag)
                        yield return t;
                }
            }
        }

        // Enumerate the stars that are actually reachable from a point with a given movement budget.
        // The point is normally supposed to be a star, but that's not strictly necessary.
        public static IEnumerable StarsInRange(Player p, SPos pos, int d)
        {
            // The box spans d steps on every side of pos, inclusive. With d = 3 at (10,10) it
            // covers x and y from 7 to 13, a width of 7.
            Rectangle r = new Rectangle(pos.X - d, pos.Y - d, 2 * d + 1, 2 * d + 1);
            foreach (Star s in Game.sMap.StarsInRectangle(r))
            {
                if (p.MovementMask.Allowed(s.Pos))
                    yield return s;
            }
            foreach (Wormhole wh in Game.sMap.WormholesInRectangle(r))
            {
                if (!p.WormholeExplored(wh)) continue;
                // Skipping a wormhole whose mouth is the start point also stops the recursive call
                // from re-entering the same wormhole from its exit and going back.
                if (wh.Mouth1 == pos || wh.Mouth2 == pos) continue;
                SPos entry, exit;
                // Mouth1 is taken as the entry whenever it is within budget, even if Mouth2 is
                // nearer.
                if (Game.sMap.MovementDistance(pos, wh.Mouth1) <= d)
                {
                    entry = wh.Mouth1;
                    exit = wh.Mouth2;
                }
                else
                {
                    entry = wh.Mouth2;
                    exit = wh.Mouth1;
                }
                // The budget left after reaching the entry mouth. With d = 10 and the entry 7
                // away, exitDist = 3, so the exit mouth gets a 3-step search.
                int exitDist = d - Game.sMap.MovementDistance(pos, entry);
                // A jump needs at least one step left to move on from the exit mouth, and this
                // check also ends the recursion.
                if (exitDist < 1) continue;
                foreach (Star s in StarsInRange(p, exit, exitDist))
                {
                    // Stars already within d of the start were yielded by the first loop, so only
                    // stars that need the wormhole are added here. Duplicates can still come
                    // through when several wormholes reach the same star.
                    if (Game.sMap.MovementDistance(pos, s.Pos) > d && p.MovementMask.Allowed(s.Pos))
                        yield return s;
                }
            }
        }

        // Identification of wormholes that are reachable from a certain point.
        // A wormhole mouth that is reachable and known to the player counts.
        public static IEnumerable<Wormhole> WormholessInRange(Player p, SPos pos, int dist, bool exploredOnly, bool canUseOnly)
        {
            StarMap map = Game.sMap;
            foreach (Wormhole wh in map.Wormholes)
            {
                int d1 = map.MovementDistance(pos, wh.Mouth1);
                int d2 = map.MovementDistance(pos, wh.Mouth2);
                
                // make sure there is a mouth within range at all
                if (d1 > dist && d2 > dist) continue;

                // make sure the player knows of a mouth
                if (!p.WormholeMouthKnown(wh, 0) && !p.WormholeMouthKnown(wh, 1)) continue;

				// Unlike the star searches, exploring is only needed when exploredOnly is set.
				if (exploredOnly && !p.WormholeExplored(wh)) continue;

				if (canUseOnly && !p.CanEnterWormhole(wh)) continue;

                // we've passed all the tests!
                yield return wh;
            }
        }

        // Enumerate the colonies that are reachable from a point with a given movement budget
        // but lie outside the player's current movement mask.
        // The point is normally supposed to be a star, but that's not strictly necessary.
        public static IEnumerable<Colony> NewColoniesInRange(Player p, SPos pos, int range)
        {
			// An unlimited budget would overflow the rectangle size, so it yields nothing.
			if (range == int.MaxValue)
				yield break;

			Rectangle r = new Rectangle(pos.X - range, pos.Y - range, range * 2 + 1, range * 2 + 1);
			foreach (Star s in Game.sMap.StarsInRectangle(r))
			{
				if (s.Colony == null) continue;
				if (p.MovementMask.Allowed(s.Pos)) continue;
				if (Game.sMap.MovementDistance(pos, s.Pos) > range) continue;
				yield return s.Colony;
			}
			foreach (Wormhole wh in Game.sMap.WormholesInRectangle(r))
			{
				if (!p.WormholeExplored(wh)) continue;
				if (wh.Mouth1 == pos || wh.Mouth2 == pos) continue;
				SPos entry, exit;
				if (Game.sMap.MovementDistance(pos, wh.Mouth1) <= range)
				{
					entry = wh.Mouth1;
					exit = wh.Mouth2;
				}
				else
				{
					entry = wh.Mouth2;
					exit = wh.Mouth1;
				}
				int exitDist = range - Game.sMap.MovementDistance(pos, entry);
				if (exitDist < 1) continue;
				// The recursive call inherits the rules on the mask and the distance, so a colony
				// behind the wormhole must also lie outside the movement mask.
				foreach (Colony c in NewColoniesInRange(p, exit, exitDist))
				{
					// Colonies within range directly were already yielded by the star loop.
					if (Game.sMap.MovementDistance(pos, c.Pos) <= range) continue;
					yield return c;
				}
			}
        }

		// Enumerate the stars that are reachable from a point with a given movement budget
		// but lie outside the player's current movement mask.
		public static IEnumerable<Star> NewStarsInRange(Player p, SPos pos, int range)
		{
			if (range == int.MaxValue)
				yield break;

			Rectangle r = new Rectangle(pos.X - range, pos.Y - range, range * 2 + 1, range * 2 + 1);
			foreach (Star s in Game.sMap.StarsInRectangle(r))
			{
				if (p.MovementMask.Allowed(s.Pos)) continue;
				if (Game.sMap.MovementDistance(pos, s.Pos) > range) continue;
				yield return s;
			}
			foreach (Wormhole wh in Game.sMap.WormholesInRectangle(r))
			{
				if (!p.WormholeExplored(wh)) continue;
				if (wh.Mouth1 == pos || wh.Mouth2 == pos) continue;
				SPos entry, exit;
				if (Game.sMap.MovementDistance(pos, wh.Mouth1) <= range)
				{
					entry = wh.Mouth1;
					exit = wh.Mouth2;
				}
				else
				{
					entry = wh.Mouth2;
					exit = wh.Mouth1;
				}
				int exitDist = range - Game.sMap.MovementDistance(pos, entry);
				if (exitDist < 1) continue;
				foreach (Star s in NewStarsInRange(p, exit, exitDist))
				{
					// Stars within range directly were already yielded by the star loop.
					if (Game.sMap.MovementDistance(pos, s.Pos) <= range) continue;
					yield return s;
				}
			}
		}

        // Identification of ships with transport capacity that are in range of a point.
        public static IEnumerable<Ship> EnumerateTransports(SPos pos, Player p)
        {
            foreach (Fleet f in Fleet.InSquare(p, pos))
            {
                foreach (Ship s in f)
                {
                    if (s.Type.TransportCapacity > 0)
                        yield return s;
                }
            }
        }

        // Identify how much force of each category is available at the target at each given turn.
        // The data is summarized at turn t in availablePower[0, t] .. availablePower[15, t]
        // and availableNumber[0, t] .. availableNumber[15, t].
        // availableTypes[t] lists the ship types available at turn t with their counts.
        public static bool FindStrengthAvailableByTurn(
            List<Fleet> fleets,
            SPos target,
            int numTurns,
            MovePath.MovementRestriction mre,
            out float[,] availablePower,
            out int[,] availableNumber,
            out List<Pair<ShipType, int>>[] availableTypes)
        {
            // The arrays hold 16 categories and turns 0 to numTurns inclusive, hence numTurns+1.
            availablePower = new float[16, numTurns+1];
            availableNumber = new int[16, numTurns+1];
            availableTypes = new List<Pair<ShipType, int>>[numTurns+1];
            for (int turn = 0; turn <= numTurns; ++turn)
                availableTypes[turn] = new List<Pair<ShipType, int>>();
            bool anyFleetOK = false;
            foreach (Fleet f in fleets)
            {
                // accumulate the ships in current category
                List<Ship> ships = new List<Ship>(f.NumShips);
                foreach (Ship sh in f)
                    ships.Add(sh);

                // separate the ships by type
                List<List<Ship>> shipLists = ships.Group<Ship>((x, y) => { return x.Type == y.Type; });

                // walk through the different types of ships in this fleet...
                foreach (List<Ship> sList in shipLists)
                {
                    // get the move caps for this type of fleet
                    ShipType st = sList[0].Type;
                    MoveCaps mc = new MoveCaps(st, f.Player);
                    // The limit is one past numTurns, so any result beyond numTurns, or -1 for
                    // unreachable, is discarded below.
                    int fTurns = PathManager.GetTurns(f.Pos, target, f.Player, mc, mre, numTurns + 1);

                    if (fTurns > numTurns || fTurns == -1)
                        continue;

                    // Once ships arrive they stay counted for every later turn, so each turn's
                    // figure is cumulative.
                    for (int turn = fTurns; turn <= numTurns; ++turn)
                    {
                        for (int c = 0; c < 16; ++c)
                        {
                            float power = PolicyManager.GetShipTypePower(st, (ShipCategory)c);
                            // A ship type adds to a category only when it has power in it, so
                            // availableNumber counts each ship once per category it serves.
                            if (power <= 0) continue;

                            availablePower[c, turn] += power * sList.Count;
                            availableNumber[c, turn] += sList.Count;
                            // The result is true only if some ship reaches the target in time and
                            // has power in at least one category.
                            anyFleetOK = true;
                        }

                        List<Pair<ShipType, int>> shipsAtTurn = availableTypes[turn];
                        // Fleets can share a ship type, so counts for the same type at the same
                        // turn are merged into one entry.
                        Pair<ShipType, int> cp = shipsAtTurn.Find(x => x.first == st);
                        if (cp != null)
                            cp.second += sList.Count;
                        else
                            availableTypes[turn].Add(new Pair<ShipType, int>(st, sList.Count));
                    }
                }
            }
            return anyFleetOK;
        }

        // Pair up the ground units in this colony with their numbers, and leave out the militia.
        // Sort the list by value in descending order.
        public static List<Pair<GroundUnitType, int>> GetTransportableGroundByValue(Colony c)
        {
            List<Pair<GroundUnitType, int>> gu = new List<Pair<GroundUnitType, int>>();
            foreach (GroundUnitType t in c.GroundUnits)
            {
                if (t.Has(CapabilityType.Militia)) continue;        // don't allow the use of militia in offense
                gu.Add(new Pair<GroundUnitType, int>(t, c.GroundUnits.GetCount(t)));
            }
            gu.Sort(
                delegate(Pair<GroundUnitType, int> x, Pair<GroundUnitType, int> y)
                {
                    float xStr = PolicyManager.GetValueOfGroundUnit(x.first);
                    float yStr = PolicyManager.GetValueOfGroundUnit(y.first);
                    // The comparison is negated so the highest value comes first.
                    return -Comparer<float>.Default.Compare(xStr, yStr);
                }
            );

            return gu;
        }

        // Identify how much GUs arrive per turn.
        // Same format as FindStrengthAvailableByTurn.
        public static bool FindGroundStrengthAvailableByTurn(
            List<List<Ship>> shipLists,
            List<float> strList,
            SPos target,
            int numTurns,
            MovePath.MovementRestriction mre,
            out float[] guStrByTurn,
            out List<Ship>[] shipsByTurn)
        {
            guStrByTurn = new float[numTurns + 1];
            shipsByTurn = new List<Ship>[numTurns + 1];
            for (int turn = 0; turn <= numTurns; ++turn)
                shipsByTurn[turn] = new List<Ship>();
            bool anyFleetOK = false;
            for (int i = 0; i < shipLists.Count; ++i)
            {
                List<Ship> sList = shipLists[i];
                // Each inner list is moved as a group, using its first ship's position and
                // controller, so the caller must pass non-empty lists of ships together.
                MoveCaps mc = new MoveCaps(sList, sList[0].ControlPlayer);
                int fTurns = PathManager.GetTurns(sList[0].Pos, target, sList[0].ControlPlayer, mc, mre, numTurns + 1);
                // Arrivals later than numTurns yield no turns through the loop below.
                if (fTurns == -1)
                    continue;

                // As with fleets, each group counts from its arrival turn to the end.
                for (int turn = fTurns; turn <= numTurns; ++turn)
                {
                    // strList[i] must line up with shipLists[i].
                    guStrByTurn[turn] += strList[i];
                    shipsByTurn[turn].AddRange(sList);
                    anyFleetOK = true;
                }
            }
            return anyFleetOK;
        }
    }
}
