/*
 * Copies the player's auto-unload, negotiation-balance display and bureaucracy preferences from
 * the application settings at construction into readonly fields. A serialized copy therefore keeps
 * those values even if the settings change later.
 */
namespace Armada2526.CoreGame
{
    using System;

    [Serializable]
    class PlayerGamePrefs
    {
        public PlayerGamePrefs()
        {
            AutoUnloadGround = Armada2526.Properties.Settings.Default.AutoUnloadGround;
            AutoUnloadDefenses = Armada2526.Properties.Settings.Default.AutoUnloadDefenses;
            AutoUnloadPop = Armada2526.Properties.Settings.Default.AutoUnloadPop;
            ShowNegotiationBalance = Armada2526.Properties.Settings.Default.ShowNegotiationBalance;  
            Bureaucracy = Armada2526.Properties.Settings.Default.Bureaucracy;
        }

        public readonly bool AutoUnloadGround;
        public readonly bool AutoUnloadDefenses;
        public readonly bool AutoUnloadPop;
        public readonly bool ShowNegotiationBalance;
        public readonly float Bureaucracy;
    }
}
