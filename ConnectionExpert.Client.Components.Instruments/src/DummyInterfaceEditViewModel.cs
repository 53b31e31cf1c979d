/*
 * Adds nothing to InstrumentEditViewModel: it only passes the service provider to the base
 * constructor, so it behaves exactly like its base class.
 */
using System;

namespace ConnectionExpert.Client.Components.Instruments
{
    using ConnectionExpert.Client.InstrumentShared;

    public class DummyInterfaceEditViewModel : InstrumentEditViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DummyInterfaceEditViewModel"/> class.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        public DummyInterfaceEditViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }
    }
}
