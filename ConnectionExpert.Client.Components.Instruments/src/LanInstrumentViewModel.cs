using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.Presentation;
using ConnectionExpert.DataContracts;
using Connectivity.Common;
using Connectivity.Presentation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Represents the view model for a LAN-connected instrument, providing properties and methods to manage instrument
    /// state, addresses, and notification of changes.
    /// </summary>
    /// <remarks>The LanInstrumentViewModel class extends the base instrument view model to support LAN-based
    /// instruments, enabling management of multiple network addresses and change notifications. It is typically used in
    /// scenarios where instruments are discovered or configured over a local area network and require real-time
    /// updates. The class also implements the IHelpProvider interface to offer context-sensitive help for user
    /// workflows involving instrument setup or modification.</remarks>
    public class LanInstrumentViewModel : InstrumentViewModel, IHelpProvider
    {
        private Action mNotifyChangedHandler;
        private ObservableCollection<LanAddressViewModel> mLanAddresses = new ObservableCollection<LanAddressViewModel>();
        
        public LanInstrumentViewModel(ICommandDescriptorRepository descriptorRepository) : base(descriptorRepository)
        {
        }

        /// <summary>
        /// Gets or sets the delegate to invoke when a change notification occurs.
        /// </summary>
        public Action NotifyChangedHandler
        {
            get
            {
                return mNotifyChangedHandler;
            }

            set
            {
                mNotifyChangedHandler = value;
                LanAddresses.ForEach(x => x.NotifyChangedHandler = value);
            }
        }

        /// <summary>
        /// Gets the collection of LAN addresses associated with this instance.
        /// </summary>
        public ObservableCollection<LanAddressViewModel> LanAddresses
        {
            get
            {
                return mLanAddresses;
            }
        }

        /// <summary>
        /// Invokes the registered change notification handler, if any.
        /// </summary>
        protected void OnNotifyChanged()
        {
            NotifyChangedHandler?.Invoke();
        }

        /// <summary>
        /// Raises the PropertyChanged event for the specified property and notifies any registered change handlers.
        /// </summary>
        /// <param name="propertyName">The name of the property that has changed. This value cannot be null or empty.</param>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            OnNotifyChanged();
        }

        /// <summary>
        /// Associates the specified instrument model and its addresses with the view model and updates related icon and
        /// web page properties.
        /// </summary>
        /// <param name="model">The instrument model to bind to the view model.</param>
        /// <param name="addresses">A collection of address models associated with the instrument.</param>
        /// <returns>The current LanInstrumentViewModel with the provided model and addresses bound and updated.</returns>
        public override InstrumentViewModel BindModel(RawInstrumentModel model, IEnumerable<RawAddressModel> addresses)
        {
            base.BindModel(model, addresses);
            addresses.ForEach(a =>
            {
                var svm = new LanAddressViewModel(a);
                svm.NotifyChangedHandler = NotifyChangedHandler;
                LanAddresses.Add(svm);
            });
            var address = LanAddresses.FirstOrDefault();
            if (address != null)
            {
                address.IsSelected = true;
            }

            IconPath = model.FullImageUrl;
            WebPageUrl = model.WebPageUrl;
            return this;
        }

        /// <summary>
        /// Gets the help topic identifier used to access documentation for LAN instrument operations.
        /// </summary>
        /// <returns>A string containing the help topic identifier for LAN instrument documentation.</returns>
        public string GetHelpTopic()
        {
            return "LanInstr_Add";
        }
    }
}
