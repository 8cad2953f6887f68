using System;

namespace Armada2526.CoreGame
{
	[Serializable]
	class Colony
	{
	}
}
