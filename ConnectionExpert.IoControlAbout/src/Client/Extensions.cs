using Connectivity.Common;

namespace ConnectionExpert.Client
{
    /// <summary>
    /// Contains methods used by ConnectionExpert.Client application.
    /// </summary>
    public static class Extensions
    {
        // configuration key
        private const string APP_TITLE = "AppTitle";

        public static string AppTitle(this IConfiguration configuration)
        {
            return configuration.GetValue<string>(APP_TITLE, "Keysight Connection Expert 2019");
        }
    }
}
