/*
 * XAML markup extension that looks up the compact view settings from the global service locator
 * every time markup evaluates it.
 */
using System;
using System.Windows.Markup;
using Connectivity.Common;

namespace ConnectionExpert.Client.Components.Instruments
{
    [MarkupExtensionReturnType(typeof(ICompactViewSettings))]
    public class CompactViewExtension : MarkupExtension
    {
        private ICompactViewSettings mSettings;

        public CompactViewExtension()
        {
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var settings = ServiceLocator.Current.GetService<ICompactViewSettings>();

            // A null lookup keeps the value from an earlier evaluation on this instance, so the
            // result is null until one lookup succeeds.
            if (settings != null)
                mSettings = settings;

            return mSettings;
        }
    }
}
