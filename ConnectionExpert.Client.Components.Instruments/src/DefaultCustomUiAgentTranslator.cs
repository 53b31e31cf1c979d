/*
 * Pass-through translator for objects that already implement the public custom UI interfaces: it
 * registers under ICustomUiViewFactory and casts with as, so an object of any other type yields
 * null.
 */
using System;
using Keysight.ConnectionExpert.Public;
using Dorbelio.ConnectionExpert.CustomUiAgentTranslation;
using ConnectionExpert.Client.Framework;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class DefaultCustomUiAgentTranslator : ICustomUiAgentTranslator
    {
        public Type OriginType => typeof(ICustomUiViewFactory);

        public ICustomUiViewFactory TranslateUiViewFactory(object viewFactory) => viewFactory as ICustomUiViewFactory;

        public ICustomUiViewModel TranslateUiViewModel(object viewmodel)
        {
            return viewmodel as ICustomUiViewModel;
        }
    }
}
