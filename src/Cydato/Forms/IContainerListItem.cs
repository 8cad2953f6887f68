using System.Windows.Forms;

namespace Cydato.Forms
{
}
