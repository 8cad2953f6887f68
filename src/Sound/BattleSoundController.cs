using Cydato;

namespace Armada2526.Sound
{
    /// <summary>
    /// Chooses the music of a battle that is shown on screen: the "Battle" music set when it
    /// starts, the "BattleCombat" set as soon as ships fire on each other at close range, and back
    /// to "Battle" once no close shot has been fired for CalmDownTime seconds of battle time.
    /// An auto-resolved battle is not shown and plays no music.
    /// </summary>
    internal class BattleSoundController
    {
        const int MusicTrack = 0;
        const float CalmDownTime = 30.0f; // seconds of battle time without a close shot
        const int UpdateInterval = 1000; // milliseconds between checks

        bool autoResolve;
        bool inCombat = false;
        double lastCloseShotTime;
        RegularCallback updateCallback;
        Battle.Battle battle;

        public BattleSoundController(bool autoResolve)
        {
            this.autoResolve = autoResolve;
        }

        /// <summary>
        /// Called when the battle screen opens.
        /// </summary>
        public void StartBattle()
        {
            if (autoResolve)
                return;

            battle = Battle.Battle.Current;
            inCombat = false;
            SoundManager.StartMusicSet("Battle", MusicTrack);

            if (updateCallback == null)
                updateCallback = Armada.RegularEvents.Add(Update, UpdateInterval);
        }

        /// <summary>
        /// Called for every shot of a direct-fire weapon.
        /// </summary>
        public void CloseShotFired()
        {
            if (autoResolve)
                return;

            lastCloseShotTime = Battle.Battle.Current.TimeElapsed;
            if (!inCombat)
            {
                inCombat = true;
                SoundManager.StartMusicSet("BattleCombat", MusicTrack);
            }
        }

        /// <summary>
        /// Stops itself (returns true) once its battle is over or no longer the current one, so the
        /// results screen keeps its own music.
        /// </summary>
        bool Update(int time, RegularCallback cb)
        {
            if (battle == null || battle.Over || battle != Battle.Battle.Current)
            {
                updateCallback = null;
                return true;
            }

            if (inCombat && battle.TimeElapsed - lastCloseShotTime > CalmDownTime)
            {
                inCombat = false;
                SoundManager.StartMusicSet("Battle", MusicTrack);
            }
            return false;
        }
    }
}
