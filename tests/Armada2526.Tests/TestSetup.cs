using Xunit;

// The game keeps its state in static fields (the game, the players, the colony list, the string tables), so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
