
/*
 * Declares a Config class whose only constructor takes no arguments and does nothing.
 */
namespace Armada2526
{
    class Config
    {
    	public Config()
    	{
    	}
    }
}
