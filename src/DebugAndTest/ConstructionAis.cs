using System.Windows.Forms;
using Armada2526.CampaignAI;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;

namespace Armada2526.DebugAndTest
{
}
