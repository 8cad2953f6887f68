using System.Windows.Forms;
using System.Drawing.Imaging;
using SlimDX;
namespace Armada2526.CoreTypes
{
}
