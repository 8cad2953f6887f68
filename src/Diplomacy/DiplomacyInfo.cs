namespace Armada2526.Diplomacy
{
}
