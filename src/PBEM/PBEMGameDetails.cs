/*
 * Captures, for a play-by-email game, the game name, the turn whose orders are awaited and, for
 * each recipient, a contact, faction index and expected order file name, then writes itself to
 * disk in binary form. The constructor reads the current game state, so it must run while a game
 * is loaded, and Save is called afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Armada2526.CoreGame;

namespace Armada2526.PBEM
{
    [Serializable]
    class PBEMGameDetails
    {

        //  ------------------
        //  Construct / Save
        //  ------------------

        public PBEMGameDetails(List<Player> toList)
        {
            GameName = Game.GameName;

            // turn is only 0 if the game has just been created, in which case, we need to get orders for turn 1
            Turn = Game.CurrentTurn;
            if (Turn == 0)
                Turn = 1;

            // A null list means every human player still in the game is a recipient.
            if (toList == null)
            {
                toList = new List<Player>();                
                for (int i = 0; i < Game.players.Count; ++i)
                {
                    Player p = Game.players[i];
                    if (p.Human && !p.Eliminated)
                        toList.Add(p);
                }
            }

            // The three lists are filled together, so entry i of each describes the same player.
            foreach (Player p in toList)
            {
                // At first, we only want to e-mail human players
                if (!p.AI)
                {
                    FactionIndices.Add(p.Index);
                    Contacts.Add(new RemotePlayer(p.ContactInfo));
                    ExpectedFiles.Add(EmailHelper.GetOrderFileName(Turn, p.Index));
                }
            }
        }

        public void Save()
        {
            // The file is named after the game; a game named Alpha, for example, is saved as
            // Alpha.2526gip in the in-progress folder.
            String path = System.IO.Path.Combine(Armada.InProgressPath, GameName + ".2526gip");

            System.IO.FileStream stream = null;
            try
            {
                stream = System.IO.File.OpenWrite(path);
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(stream, this);
            }
            finally
            {
                // Closing in finally releases the file even when serialization throws, and the
                // exception still reaches the caller.
                if (stream != null)
                    stream.Close();
            }
        }


        //  --------
        //  Fields
        //  --------

        public readonly String GameName;
        public readonly int Turn;

        public readonly List<RemotePlayer> Contacts = new List<RemotePlayer>();
        public readonly List<int> FactionIndices = new List<int>();
        public readonly List<String> ExpectedFiles = new List<String>();


    }
}
