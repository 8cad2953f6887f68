/*
 * Declares Comparison, whose results are NEquiv, Less, Equal and Greater.
 */
using Armada2526.CampaignAI;
using Armada2526.CoreGame;
using Armada2526.DebugAndTest;
using Armada2526.Diplomacy;
using System;
using System.Windows.Forms;
using Armada2526.CoreTypes;

namespace Armada2526.Diplomacy
{
    enum Comparison
    {
        NEquiv,
        Less,
        Equal,
        Greater
    }
}
