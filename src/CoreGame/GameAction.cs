using System;
using Cydato;
using Armada2526.CoreTypes;

namespace Armada2526.CoreGame {
    static class GameAction {
        // return value: are orders still valid
        public static bool FoundColony(SPos pos, Ship s) {
            Colony c = new Colony(s.ControlPlayer, pos, true);
            // Every colony starts with one population of the ship's creating race, plus any
            // InitialPopulation bonus.
            c.AddPopulation(s.CreatingPlayer.Race, 1);
            // means we're dealing with some kind of fancy SA that allows colonies to start with higher pops
            if (s.Type.Has(CapabilityType.InitialPopulation)) {
                c.AddPopulation(s.CreatingPlayer.Race, s.Type.Level(CapabilityType.InitialPopulation));
            }
            // Ships with FoundColony level 4 or more survive founding and can found again.
            if (s.Type.Level(CapabilityType.FoundColony) < 4) {
                s.Destroy();
            }
            return true;
        }
    }
}
