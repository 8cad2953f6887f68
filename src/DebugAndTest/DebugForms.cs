/*
 * Declares delegates for adding player entries to a debug tree view and for running console
 * commands.
 */
using System.Windows.Forms;
using Armada2526.CoreGame;

namespace Armada2526.DebugAndTest
{
    delegate void AddTreeInfoDelegate(TreeView tv, Player p, string path, string v, bool append);

    public delegate bool ConsoleCommandMethod(string args);
}
