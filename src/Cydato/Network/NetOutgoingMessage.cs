using System.IO.Compression;

namespace Cydato.Network
{
}
