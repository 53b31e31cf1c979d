using System;
using Keysight.ConnectionExpert.Public;

namespace Dorbelio.ConnectionExpert.CustomUiAgentTranslation
{
    /// <summary>
    /// Turns a custom UI agent whose view factory implements OriginType into the Keysight UI-agent interfaces.
    /// </summary>
    public interface ICustomUiAgentTranslator
    {
        /// <summary>The view factory interface this translator accepts; the host keys translators by its full name.</summary>
        Type OriginType { get; }

        ICustomUiViewFactory TranslateUiViewFactory(object viewFactory);

        /// <summary>Translates the DataContext of a view the factory made.</summary>
        ICustomUiViewModel TranslateUiViewModel(object viewmodel);
    }
}
