using System;
using System.Diagnostics;
using System.Net;

namespace ConnectionExpert.Server.Components.LAN
{
    public class InstrumentWebOperations
    {
        /// <summary>
        /// Launches a running instance of the default browser, pointing 
        /// to the specified URL.
        /// </summary>
        /// <param name="host"></param>
        public static void ShowWebPage(string host)
        {
            // A host of only whitespace gets past this check, but FormCannonicalHttpUrl turns it
            // into "". The Uri constructor then throws, and that becomes the "invalid" error
            // below.
            if (string.IsNullOrEmpty(host))
            {
                throw new ApplicationException("URL cannot be null or empty");
            }

            

            string canonicalAddress = FormCannonicalHttpUrl(host);
            
            Uri uri = null;
            try
            {
                uri = new Uri(canonicalAddress);
            }
            catch (UriFormatException e)
            {
                throw new ApplicationException(string.Format("Web page URL was invalid: {0}", canonicalAddress), e); 
            }

            if (uri == null)
            {
                return;
            }

            // Ensure the URI is correctly formatted:
            string uristring = uri.ToString();



            try
            {
                // With UseShellExecute set to true, the OS opens the URL with its registered
                // handler instead of trying to run it as a program.
                Process.Start(new ProcessStartInfo { FileName = uristring, UseShellExecute = true });
            }
            catch (Exception e)
            {
                throw new ApplicationException(string.Format("Error opening web page at URL {0}", uristring), e);
            }
        }

        public static string FormCannonicalHttpUrl(string hostOrIpAddress)
        {
            if (string.IsNullOrWhiteSpace(hostOrIpAddress))
            {
                return string.Empty;
            }
            string host = hostOrIpAddress.Trim();
            string ipAddress = string.Empty;

            string canonicalAddress = string.Empty;
            if (host.StartsWith("http:", StringComparison.InvariantCultureIgnoreCase) || host.StartsWith("https:", StringComparison.InvariantCultureIgnoreCase))
            {
                canonicalAddress = host;
            }
            else
            {
                ipAddress = MakeWrappedIpAddress(host);
                canonicalAddress = String.Format("http://{0}", ipAddress);

            }

            return canonicalAddress;
        }

        public static string MakeWrappedIpAddress(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return string.Empty;
            }
            string wrappedHost = host.Trim();

            // Input that is already bracketed, such as "[::1]", is returned as it is so it is not
            // wrapped twice.
            if (wrappedHost.StartsWith("[", StringComparison.InvariantCultureIgnoreCase))
            {
                return wrappedHost;
            }

            IPAddress ip = null;
            bool pr = false;
            try
            {
                pr = IPAddress.TryParse(host, out ip);
            }
            catch
            {
                pr = false;
            }
            // Only IPv6 literals get brackets. IPv4 addresses and host names such as "scope1" are
            // returned trimmed and otherwise unchanged.
            if (pr && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                wrappedHost = String.Format("[{0}]", wrappedHost);
            }

            return wrappedHost;

        }
    }
}
