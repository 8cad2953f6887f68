using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Armada2526.CoreTypes
{
}
