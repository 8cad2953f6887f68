namespace Armada2526.CoreTypes
{
}
