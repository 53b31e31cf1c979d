/*
 * Opening web pages from the client: an instrument's or chassis controller's own web page (by host
 * name or IP address) and the vendor's product page of a model, in the default browser.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ConnectionExpert.Client.Framework.Navigation
{
    public static class NavigationExtensions
    {
        /// <summary>The vendor's product search page; a model number is appended.</summary>
        public const string CompanyProductUrl = "http://www.vendor.example/find?model=";

        /// <summary>The http address of a host name or IP address; null when there is none.</summary>
        public static Uri ToUri(this string hostOrIpAddress)
        {
            if (string.IsNullOrWhiteSpace(hostOrIpAddress))
            {
                return null;
            }

            return Uri.TryCreate("http://" + hostOrIpAddress.Trim() + "/", UriKind.Absolute, out var uri) ? uri : null;
        }

        public static Task ShowWebPageAsync(this Uri uri)
        {
            return Task.Run(() =>
            {
                if (uri != null)
                {
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                }
            });
        }

        public static Task GotCompanyWebSiteAsync(this string model)
        {
            return string.IsNullOrEmpty(model) ? Task.CompletedTask : new Uri(CompanyProductUrl + Uri.EscapeDataString(model)).ShowWebPageAsync();
        }
    }
}
