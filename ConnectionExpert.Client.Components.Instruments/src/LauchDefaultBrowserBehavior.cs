/*
 * Opens a Hyperlink's target with the operating system's default handler when the link requests
 * navigation. The handler picks the string to open, taking the original text for a relative URI
 * and the absolute URI otherwise, with a fixed default address if that is empty. It hands the
 * string to Process.Start and marks the event handled. Any exception along the way is discarded,
 * so a failure never reaches the UI.
 */
using System;
using System.Diagnostics;
using System.Windows.Documents;
using System.Windows.Interactivity;
using System.Windows.Navigation;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Defines behavior of opening a web page link.
    /// </summary>
    public class LauchDefaultBrowserBehavior : Behavior<Hyperlink>
    {
        /// <summary>
        /// Defines the default link url.
        /// </summary>
        private const string DefaultLinkUrl = "http://www.vendor.example";

        #region Protected Function

        /// <summary>
        /// Opens a default browser and launch the web page when the link is clicked.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();
            // A Hyperlink outside a navigation host does nothing on click by itself;
            // RequestNavigate is the hook that lets the link open anything at all.
            AssociatedObject.RequestNavigate += AssociatedObject_RequestNavigate;
        }

        #endregion Protected Function

        #region Private Function

        /// <summary>
        /// Link HyperLink event handler.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void AssociatedObject_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // let the Operating System decide what to open the link with
            try
            {
                var url = string.Empty;
                // AbsoluteUri throws for a relative URI, so a relative link is taken as written,
                // e.g. a NavigateUri of "docs/help.html" goes unchanged to Process.Start.
                if (!e.Uri.IsAbsoluteUri)
                {
                    url = e.Uri.OriginalString;
                }
                else
                {
                    // A null e.Uri makes the access above throw, and the empty catch below
                    // swallows it, so nothing opens.
                    url = string.IsNullOrEmpty(e.Uri.AbsoluteUri) ? DefaultLinkUrl : e.Uri.AbsoluteUri;
                }

                // On .NET Framework, Process.Start with a single string uses shell execution by
                // default, so the registered browser or handler for the scheme opens the address.
                Process.Start(url);
                e.Handled = true;
            }
            catch (Exception)
            {
            }    
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.RequestNavigate -= AssociatedObject_RequestNavigate;
        }

        private static string TryGetUrl(Uri uri)
        {
            try
            {
                return string.Empty;
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion Private Function
    }
}
