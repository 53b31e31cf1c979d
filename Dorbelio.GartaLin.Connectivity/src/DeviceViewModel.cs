/*
 * Wraps one scanned PCI device as a tree node for display. The constructor builds the whole
 * subtree under a device by calling CreateViewModel for each child, and CreateViewModel marks
 * every device it wraps so that a device reached a second time is skipped. IsExpanded and
 * DisplayName raise change notifications for binding, and BusNumber is what MainViewModel passes
 * to the detail dialog.
 */
namespace Dorbelio.GartaLin.Connectivity
{
    using System;
    using System.Collections.ObjectModel;

    public class DeviceViewModel : ViewModel
    {
        #region Data Members
        private string mDisplayName;
        private string mName;
        /// <summary>
        /// Readonly and created up front, so bindings to Children always see the same collection,
        /// which the constructor fills once.
        /// </summary>
        private readonly ObservableCollection<DeviceViewModel> mChildren = new ObservableCollection<DeviceViewModel>();
        private bool mIsExpanded = true;
        private DeviceInfo mDeviceInfo;
        #endregion

        #region Constructors
        /// <summary>
        /// Leaves every field at its default: no device, empty Children, no names.
        /// </summary>
        public DeviceViewModel()
        {
        }

        public DeviceViewModel(DeviceInfo device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            this.BusNumber = device.Bus_num;

            this.mDeviceInfo = device;

            // The display text is the model followed by the bus number in brackets; e.g. model
            // "Bridge" on bus 3 gives "Bridge(3)".
            this.mDisplayName = string.Format("{0}({1})", device.Model, device.Bus_num);

            mName = device.DevInstID.ToString();

            if (device.ChildrenList.Count > 0)
            {
                foreach (DeviceInfo child in device.ChildrenList)
                {
                    if (child != null)
                    {
                        // Children that are already marked as added come back as null here and are
                        // skipped.
                        var dev_view_model = DeviceViewModel.CreateViewModel(child);

                        if (dev_view_model != null)
                        {
                            mChildren.Add(dev_view_model);
                        }
                    }
                }
            }
        }
        #endregion

        #region Public Properties
        public int BusNumber { set; get; }

        /// <summary>
        /// Gets or sets a value indicating whether IsExpanded.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return this.mIsExpanded;
            }

            set
            {
                if (this.mIsExpanded != value)
                {
                    this.mIsExpanded = value;
                    this.OnPropertyChanged("IsExpanded");
                }
            }
        }

        /// <summary>
        /// Gets or sets DisplayName
        /// </summary>
        public string DisplayName
        {
            get
            {
                return this.mDisplayName;
            }
            set
            {
                if (this.mDisplayName != value)
                {
                    this.mDisplayName = value;
                    OnPropertyChanged("DisplayName");
                }
            }
        }

        /// <summary>
        /// Gets Children
        /// </summary>
        public ObservableCollection<DeviceViewModel> Children
        {
            get
            {
                return this.mChildren;
            }
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Creates the view model.
        /// </summary>
        /// <param name="device"> The device info.</param>
        /// <returns> The device view model.</returns>
        public static DeviceViewModel CreateViewModel(DeviceInfo device)
        {
            if (device != null)
            {
                if (device.AddedToTreeView == false)
                {
                    var device_view_model = new DeviceViewModel(device);

                    // The flag is set on the DeviceInfo itself after its subtree is built, so it
                    // stays set for any later call with the same object, including
                    // AddDevToTreeView's pass over all devices.
                    device.AddedToTreeView = true;
                    return device_view_model;
                }
            }
            return null;
        }
        #endregion
    }
}
