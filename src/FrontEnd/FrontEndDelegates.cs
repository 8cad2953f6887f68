/*
 * Declares delegates for creating a game and for loading through a LoadingScreen.
 */
namespace Armada2526.FrontEnd
{
    delegate bool CreateGameDelegate();

    delegate void LoadingScreenLoader(LoadingScreen ls);
}
