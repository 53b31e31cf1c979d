/*
 * Holds the setting key under which the addresses to serve are stored.
 */
namespace Connectivity.Communication
{
    public class WebHostConsts
    {
	    public const string Urls = "URLS";
    }
}
