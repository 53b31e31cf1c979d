/*
 * Entry point that returns a fresh default host builder on every call.
 */
namespace Connectivity.Communication
{
    public static class WebHost
    {
        public static IWebHostBuilder CreateDefaultBuilder() => new DefaultWebHostBuilder();
    }
}
