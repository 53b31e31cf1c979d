// Stand-in for the vendor skin library's items control with a header and a footer
// (Keysight.Ccl.Wsl.UI.Controls.WslHeaderFooterItemsControl): a plain ItemsControl whose header
// and footer are shown by its template.
using System.Windows;
using System.Windows.Controls;

namespace Keysight.Ccl.Wsl.UI.Controls
{
    public class WslHeaderFooterItemsControl : ItemsControl
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(WslHeaderFooterItemsControl));

        public static readonly DependencyProperty FooterProperty =
            DependencyProperty.Register("Footer", typeof(object), typeof(WslHeaderFooterItemsControl));

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public object Footer
        {
            get { return GetValue(FooterProperty); }
            set { SetValue(FooterProperty, value); }
        }
    }
}
