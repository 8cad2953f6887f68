/*
 * Holds the settings for a new game, builds its star map and gives each player a home star.
 * Callers fill players first, then call CreateRandomMap, which regenerates a map until start
 * positions fit, or SetupFixedMap, which tries once on a given map. Both store the map in sMap and
 * return false when placement fails.
 */
using System.Collections.Generic;
using System.Drawing;

using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Editor;
using Armada2526.PBEM;

namespace Armada2526.Campaign {
  class NewGame {
    public StarMap sMap;
    public Game.GameType GameType;
    public Game.Difficulty Difficulty = Game.Difficulty.Normal;
    public int TurnLimit;
    public bool CanWinByDomination = true;
    public bool Tutorial;
    public float TechCostModifier;
    public string ScenarioName, GameName;
    public bool forceNormalHomePlanets;
    public List<NewPlayer> players = new List<NewPlayer>();

    public class NewPlayer {
      public Star homeStar;
      public bool aiPlayer, aiStartFrozen;
      public Faction faction;
      public PlayerSymbolSet SymbolSet;
      public int startMoney;
      public RemotePlayer ContactInfo;
    }

    public NewGame() {
      GameType = Game.GameType.SinglePlayer;
    }

    public bool CreateRandomMap(Size sz, StarMapGenerator.Algorithm algorithm,
            StarMapGenerator.Density density) {
      Star[] stars = null;
      StarMap sm;
      int i = 0;
      // Up to ten attempts, each with a fresh map; a null result from CreateRandomMap means the
      // players could not be placed.
      do {
        sm = new StarMap((ushort)sz.Width, (ushort)sz.Height);
        StarMapGenerator generator = new StarMapGenerator(sm);
        generator.algorithm = algorithm;
        generator.randomPlanets = false;
        generator.density = density;
        generator.Generate();
        StarName.NameAllStars(sm);
        Armada.Form.TickProgress(3);
        stars = sm.CreateRandomStartPositions(players, forceNormalHomePlanets);
        Armada.Form.TickProgress(2);
        i++; // if we fail more than 10 times with this code, it can't work, exit
      } while (stars == null && i < 10);

      // Each attempt ticks 5, so the total is always 50: success on the first try gives 5 then 45.
      Armada.Form.TickProgress((10 - i) * 5);
      if (stars == null)
        return false;
      // stars is indexed in step with players; a null entry leaves that player without a home
      // star.
      for (int i2 = 0; i2 < players.Count; i2++) {
        Star s = stars[i2];
        if (s != null) {
          s.UndiscoveredFeatures.Clear();
          s.DiscoveredFeatures.Clear();
        }
        players[i2].homeStar = s;
      }
      sm.FeatureGenerationComplete();
      sMap = sm;
      return true;
    }

    public bool SetupFixedMap(StarMap sm) {

      sm.GenerateRandomItems();
      Armada.Form.TickProgress(10f);
      Star[] stars = null;
      stars = sm.CreateRandomStartPositions(players, forceNormalHomePlanets);
      if (stars == null)
        return false;

      Armada.Form.TickProgress(20f);
      for (int i = 0; i < players.Count; i++) {
        Star st = stars[i];
        Faction f = players[i].faction;
        // Only a faction with a home planet, not dormant, whose first colony uses a random start
        // has its star emptied; Colonies must then be non-empty.
        if (st != null && f.HomePlanet && !f.StartDormant && f.Colonies[0].RandomStartPos) {
          st.UndiscoveredFeatures.Clear();
          st.DiscoveredFeatures.Clear();
        }
        players[i].homeStar = stars[i];
      }
      sMap = sm;
      sMap.FeatureGenerationComplete();
      return true;

    }
  }
}
