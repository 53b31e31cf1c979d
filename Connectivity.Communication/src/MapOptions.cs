/*
 * Holds two settings types: an empty CORS options class, and a pair that ties a request path to a
 * branch delegate.
 */
namespace Connectivity.Communication
{
    public class CorsOptions
    {
        public CorsOptions()
        {
            
        }
    }

    public class MapOptions
    {
        public PathString PathMatch { get; set; }

        public RequestDelegate Branch { get; set; }
    }
}
