/*
 * Five quality levels numbered upward from zero, plus Off at -1.
 */
using Armada2526.CoreTypes;

namespace Armada2526
{
    public enum Quality5
    {
        Off = -1,
        Lowest,
        Low,
        Medium,
        High,
        Highest
    }

}
