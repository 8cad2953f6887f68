using System.Windows.Forms;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;

using SlimDX;
using SlimDX.Direct3D9;

namespace Armada2526.FrontEnd
{
}
