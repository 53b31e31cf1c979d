/*
 * Drives the add-chassis window. At construction it loads or creates the shared chassis XML
 * document, reads the description-file folder from the registry, groups the description files it
 * finds by vendor and model, and builds the PCI device tree. Selecting a vendor fills Models and
 * selects the first model, which sets ChassisConfigFile and rereads that description file to label
 * up to three bus segment fields. The user fills those fields directly or from the detail dialog,
 * and AddCommand then appends a Chassis element and writes the file. mIsDirty tracks unsaved edits
 * so that closing can prompt to save.
 */
namespace Dorbelio.GartaLin.Connectivity
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Input;
    using System.Xml.Linq;
    using ConnectionExpert.Native;
    using Dorbelio.GartaLin.Connectivity.Properties;
    using System.Collections;
    using Microsoft.Win32;
    using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;

    /// <summary>
    /// Application view model.
    /// </summary>
    [Export]
    public class MainViewModel : ViewModel
    {
        #region Private Data Members
        /// <summary>
        /// Full path of Pxi1Chassis.xml under the common application data folder; set in Initialize
        /// and used by Save and FinishCommand.
        /// </summary>
        private string mPxi1ChassisFile;
        /// <summary>
        /// Path of the selected model's description file, taken from the part of its ModelList
        /// entry after the comma.
        /// </summary>
        private string mChassisConfigFile;
        private string mPciBus1Name;
        private string mPciBus1Content;
        private string mPciBus2Name;
        private string mPciBus2Content;
        private string mPciBus3Name;
        private string mPciBus3Content;
        private string mSelectedModel;
        private string mMessage;
        /// <summary>
        /// Set by edits to the vendor, model or bus fields and cleared after Initialize and after
        /// every Save; OnClosing prompts only while it is set.
        /// </summary>
        private bool mIsDirty;
        /// <summary>
        /// In-memory copy of the chassis XML; new Chassis elements are added to its root and the
        /// whole document is written back.
        /// </summary>
        private XDocument mChassisDocument;
        /// <summary>
        /// Segment indices read from the selected description file. Its length decides how many bus
        /// fields are labelled, validated and saved, and it stays null until a description file has
        /// been processed.
        /// </summary>
        private int[] mPciBusSegments;
        private ChassisVendor mSelectedVendor;

        private readonly ObservableCollection<ChassisVendor> mVendors = new ObservableCollection<ChassisVendor>();
        private readonly List<DeviceInfo> mRawDevices = new List<DeviceInfo>();
        private readonly ObservableCollection<DeviceViewModel> mDevices = new ObservableCollection<DeviceViewModel>();
        private readonly ObservableCollection<string> mModels = new ObservableCollection<string>();

        private ICommand mAddCommand;
        private ICommand mFinishCommand;
        private ICommand mShowDetailCommand;
        private ICommand mHelpCommand;
        private ICommand mExitCommand;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="MainViewModel"/> class.
        /// </summary>
        public MainViewModel()
        {
            Initialize();
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets PciBus1Name.
        /// </summary>
        public string PciBus1Name
        {
            get
            {
                return this.mPciBus1Name;
            }

            set
            {
                if (this.mPciBus1Name != value)
                {
                    this.mPciBus1Name = value;
                    this.OnPropertyChanged("PciBus1Name");
                }
            }
        }

        /// <summary>
        /// Gets or sets PciBus1Content.
        /// </summary>
        public string PciBus1Content
        {
            get
            {
                return this.mPciBus1Content;
            }

            set
            {
                if (this.mPciBus1Content != value)
                {
                    this.mPciBus1Content = value;
                    this.OnPropertyChanged("PciBus1Content");

                    // mPciBus1Content is the PCI Bus Number of PIC Bus Segment 1 shown in the UI (not from PXI-1 chassis file) unless user changed it.
                    // Only when mPciBus1Content has been changed, the chassis information has been changed too.
                    this.SetDirty();
                }
            }
        }

        /// <summary>
        /// Gets or sets PciBus2Name.
        /// </summary>
        public string PciBus2Name
        {
            get
            {
                return this.mPciBus2Name;
            }

            set
            {
                if (this.mPciBus2Name != value)
                {
                    this.mPciBus2Name = value;
                    this.OnPropertyChanged("PciBus2Name");
                }
            }
        }

        /// <summary>
        /// Gets or sets PciBus2Content.
        /// </summary>
        public string PciBus2Content
        {
            get
            {
                return this.mPciBus2Content;
            }

            set
            {
                if (this.mPciBus2Content != value)
                {
                    this.mPciBus2Content = value;
                    this.OnPropertyChanged("PciBus2Content");

                    // mPciBus2Content is the PCI Bus Number of PIC Bus Segment 2 shown in the UI (not from PXI-1 chassis file) unless user changed it.
                    // Only when mPciBus2Content has been changed, the chassis information has been changed too.
                    this.SetDirty();
                }
            }
        }

        /// <summary>
        /// Gets or sets PciBus3Name.
        /// </summary>
        public string PciBus3Name
        {
            get
            {
                return this.mPciBus3Name;
            }

            set
            {
                if (this.mPciBus3Name != value)
                {
                    this.mPciBus3Name = value;
                    this.OnPropertyChanged("PciBus3Name");
                }
            }
        }

        /// <summary>
        /// Gets or sets PciBus3Content.
        /// </summary>
        public string PciBus3Content
        {
            get
            {
                return this.mPciBus3Content;
            }

            set
            {
                if (this.mPciBus3Content != value)
                {
                    this.mPciBus3Content = value;
                    this.OnPropertyChanged("PciBus3Content");

                    // mPciBus3Content is the PCI Bus Number of PIC Bus Segment 3 shown in the UI (not from PXI-1 chassis file) unless user changed it.
                    // Only when mPciBus3Content has been changed, the chassis information has been changed too.
                    this.SetDirty();
                }
            }
        }

        /// <summary>
        /// Gets or sets ChassisConfigFile.
        /// </summary>
        public string ChassisConfigFile
        {
            get
            {
                return this.mChassisConfigFile;
            }

            set
            {
                if (this.mChassisConfigFile != value)
                {
                    this.mChassisConfigFile = value;
                    this.OnPropertyChanged("ChassisConfigFile");
                    this.SetDirty();
                }
            }
        }

        /// <summary>
        /// Gets or sets SelectedModel.
        /// </summary>
        public string SelectedModel
        {
            get
            {
                return this.mSelectedModel;
            }

            set
            {
                if (this.mSelectedModel != value)
                {
                    this.mSelectedModel = value;
                    // UpdateConfigFile runs before the change notification, so by the time
                    // bindings react, ChassisConfigFile and the segment labels already belong to
                    // the new model.
                    this.UpdateConfigFile();
                    this.OnPropertyChanged("SelectedModel");
                    this.SetDirty();
                }
            }
        }

        /// <summary>
        /// Gets or sets Message.
        /// </summary>
        public string Message
        {
            get
            {
                return this.mMessage;
            }

            set
            {
                if (this.mMessage != value)
                {
                    this.mMessage = value;
                    this.OnPropertyChanged("Message");
                }
            }
        }

        /// <summary>
        /// Gets or sets SelectedVendor.
        /// </summary>
        public ChassisVendor SelectedVendor
        {
            get
            {
                return this.mSelectedVendor;
            }

            set
            {
                if (this.mSelectedVendor != value)
                {
                    this.mSelectedVendor = value;
                    // UpdateModels replaces Models and selects its first entry, which in turn
                    // updates the description file and the segment labels.
                    this.UpdateModels();
                    this.OnPropertyChanged("SelectedVendor");
                    // SelectVendorName is computed from SelectedVendor, so its notification is
                    // raised here for bindings on the name.
                    this.OnPropertyChanged("SelectVendorName");
                }
            }
        }

        /// <summary>
        /// Gets or sets SelectVendorName.
        /// </summary>
        public string SelectVendorName
        {
            get
            {
                // Null when no vendor is selected, e.g. when no usable description file was found.
                return (this.SelectedVendor != null) ? this.SelectedVendor.VendorName : null;
            }

            set
            {
                // Names not in Vendors are ignored and leave the selection and the dirty flag
                // unchanged; the first vendor with a matching name wins.
                var vendor = this.mVendors.FirstOrDefault(x => x.VendorName == value);

                if (vendor != null)
                {
                    this.SelectedVendor = vendor;
                    this.SetDirty();
                }
            }
        }

        /// <summary>
        /// Gets Devices.
        /// </summary>
        public ObservableCollection<DeviceViewModel> Devices
        {
            get
            {
                // Holds only the root nodes; deeper devices live in each node's Children.
                return this.mDevices;
            }
        }

        /// <summary>
        /// Gets Vendors.
        /// </summary>
        public ObservableCollection<ChassisVendor> Vendors
        {
            get
            {
                return this.mVendors;
            }
        }

        /// <summary>
        /// Gets Models.
        /// </summary>
        public ObservableCollection<string> Models
        {
            get
            {
                return this.mModels;
            }
        }

        /// <summary>
        /// Gets ExitCommand.
        /// </summary>
        public ICommand ExitCommand
        {
            get
            {
                if (this.mExitCommand == null)
                {
                    this.mExitCommand = new RelayCommand(() =>
                    {
                        // Closes the main window rather than ending the process, so handlers of
                        // its Closing event can still cancel.
                        Application.Current.MainWindow.Close();
                    });
                }

                return this.mExitCommand;
            }
        }

        /// <summary>
        /// Gets HelpCommand.
        /// </summary>
        public ICommand HelpCommand
        {
            get
            {
                if (this.mHelpCommand == null)
                {
                    this.mHelpCommand = new RelayCommand(() =>
                    {
                        // The help file is expected next to the executable; a missing file and a
                        // failure to start hh.exe both give the same message.
                        string file_name = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PXI1ChassisUtility.chm");
                        
                        try
                        {
                            if (!File.Exists(file_name))
                            {
                                System.Windows.Forms.MessageBox.Show(file_name + " help file cannot be found.", "Help", MessageBoxButtons.OK);
                                return;
                            }

                            Process.Start("hh.exe", file_name);
                        }
                        catch
                        {
                            System.Windows.Forms.MessageBox.Show(file_name + " help file cannot be found.", "Help", MessageBoxButtons.OK);
                        }
                    });
                }

                return this.mHelpCommand;
            }
        }

        /// <summary>
        /// Gets a command from UI to add a chassis.
        /// </summary>
        public ICommand AddCommand
        {
            get
            {
                if (this.mAddCommand == null)
                {
                    this.mAddCommand = new RelayCommand(
                        () =>
                        {
                            // Save's boolean result is not used here; success, duplicates and
                            // failures are reported through Message.
                            this.Save();
                        },
                        () =>
                        {
                            // ValidatePciBus is the can-execute check, so Add depends on every
                            // labelled segment holding a non-negative integer.
                            return this.ValidatePciBus();
                        }
                        );
                }

                return this.mAddCommand;
            }
        }

        /// <summary>
        /// Gets FinishCommand.
        /// </summary>
        public ICommand FinishCommand
        {
            get
            {
                if (this.mFinishCommand == null)
                {
                    this.mFinishCommand = new RelayCommand(() =>
                        {
                            // Writes the document only if it is still held and a path is known;
                            // afterwards the document is dropped, so later Save calls skip the
                            // add-and-write step.
                            if ((this.mChassisDocument != null) &&
                                (this.mPxi1ChassisFile != string.Empty))
                            {
                                this.mChassisDocument.Save(this.mPxi1ChassisFile);
                                this.mChassisDocument = null;
                            }
                        });
                }

                return this.mFinishCommand;
            }
        }

        /// <summary>
        /// Gets ShowDetailCommand.
        /// </summary>
        public ICommand ShowDetailCommand
        {
            get
            {
                if (this.mShowDetailCommand == null)
                {
                    this.mShowDetailCommand = new RelayCommand<DeviceViewModel>(
                        (DeviceViewModel device) =>
                        {
                            try
                            {
                                var bus_node_view_model = new NodeViewModel();
                                // The dialog gets the clicked node's bus number and its own copy
                                // of the segment indices, so nothing it does to that array reaches
                                // mPciBusSegments.
                                bus_node_view_model.PciBusNumber = device.BusNumber;

                                // If no description file has been processed, mPciBusSegments is
                                // null, this line throws, and the exception text ends up in
                                // Message.
                                bus_node_view_model.PciBusSegments = new int[this.mPciBusSegments.Length];
                                Array.Copy(this.mPciBusSegments, bus_node_view_model.PciBusSegments, this.mPciBusSegments.Length);

                                bus_node_view_model.PCIBridgeSelected += new PCIBridgeSelectedHandler(NodePCIBridgeSelected);

                                var detail_view = new NodeView()
                                {
                                    Owner = Application.Current.MainWindow,
                                    DataContext = bus_node_view_model
                                };

                                // ShowDialog blocks until the dialog closes, so bridge selections
                                // arrive through NodePCIBridgeSelected while it is open.
                                detail_view.ShowDialog();

                                // Removing with a new delegate works because delegates with the
                                // same target and method compare equal, so the handler added above
                                // is detached.
                                bus_node_view_model.PCIBridgeSelected -= new PCIBridgeSelectedHandler(NodePCIBridgeSelected);
                            }
                            catch (Exception ex)
                            {
                                this.Message = ex.Message;
                            }
                        },
                        ((DeviceViewModel device) => { return true; })
                        );
                }

                return this.mShowDetailCommand;
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Fills the bus field of the segment named in the event with one more than the reported
        /// PCI bus number; e.g. bus 4 chosen for segment 2 sets PciBus2Content to "5". Segment
        /// numbers other than 1 to 3 change no field but still mark the data dirty.
        /// </summary>
        private void NodePCIBridgeSelected(Object event_source, PCIBridgeSelectedEventArg arg)
        {
            int bus_number = arg.PCIBusNumber + 1;

            if (arg.PCIBusSegNum == 1)
            {
                this.PciBus1Content = bus_number.ToString();
            }
            else if (arg.PCIBusSegNum == 2)
            {
                this.PciBus2Content = bus_number.ToString();
            }
            else if (arg.PCIBusSegNum == 3)
            {
                this.PciBus3Content = bus_number.ToString();
            }

            this.SetDirty();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Initializes chassis vendors, models, and the device tree.
        /// </summary>
        private void Initialize()
        {
            string folder_name;

            try
            {
                // The PXI folder is created if it is missing, so the XML file can later be written
                // there.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight\\Keysight IO Libraries", "PXI");
                
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                mPxi1ChassisFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight\\Keysight IO Libraries", "PXI\\Pxi1Chassis.xml");

                if (File.Exists(mPxi1ChassisFile))
                {
                    // An existing file is loaded as is; if loading throws, the catch shows the
                    // error and mChassisDocument stays null, so Save builds the element but adds
                    // nothing.
                    mChassisDocument = XDocument.Load(mPxi1ChassisFile);
                }
                else
                {
                    // A new document gets a comment and an empty Chassis_Root element, which Save
                    // uses as the parent for Chassis entries.
                    mChassisDocument = new XDocument();
                    if (mChassisDocument != null)
                    {
                        mChassisDocument.Add(new XComment("This file contains all the PXI chassis that is going to be processded by the Keysight PXI Resource Manager"));
                        mChassisDocument.Add(new XElement("Chassis_Root"));
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Failed to find/load/or process chassis .xml file.\nError: " + ex.Message, "Add PXI Chassis", MessageBoxButtons.OK);
            }

            // Start-up continues after an XML error; only a missing folder setting or no usable
            // description files stop it early, each with a message and with no vendors, models or
            // device tree.
            folder_name = FindChassisDescFilePath();

            if (folder_name == string.Empty)
            {
                System.Windows.Forms.MessageBox.Show("ChassisDescriptionFilePath is not set in PXISA Services Tree. No chassis can be added without chassis description file.", "Add PXI Chassis", MessageBoxButtons.OK);
                return;
            }

            FindChassisVendorsModels(folder_name, mVendors);

            if (mVendors.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("No chassis description file is installed. Without description file, a chassis cannot be added.", "Add PXI Chassis", MessageBoxButtons.OK);
                return;
            }

            // Selecting the first vendor inside this call sets the segment fields, and each of
            // those setters marks the data dirty.
            UpdatePCITreeViewAndChassisInfo();

            // Clearing here undoes those start-up changes, so closing without user edits does not
            // prompt to save.
            this.SetClean();
        }

        /// <summary>
        /// Saves the chassis information to the PXI 1 Chassis XML data file.
        /// </summary>
        /// <returns>True if success, false otherwise.</returns>
        private bool Save()
        {
            bool result = true;

            try
            {
                // One PCIBusSegment element per segment index; only the first three indices have
                // UI fields, taken from PciBus1Content to PciBus3Content in order.
                XElement[] bus_segments = new XElement[mPciBusSegments.Length];

                string bus_number = string.Empty;

                for (int i = 0; i < mPciBusSegments.Length; i++)
                {
                    if (i == 0)
                    {
                        bus_number = this.PciBus1Content;
                    }
                    else if (i == 1)
                    {
                        bus_number = this.PciBus2Content;
                    }
                    else if (i == 2)
                    {
                        bus_number = this.PciBus3Content;
                    }

                    // Empty fields can reach this point because OnClosing calls Save without
                    // ValidatePciBus. They are stored as "-1"; e.g. indices {1, 2} with fields "5"
                    // and "" give BusNumber 5 for Index 1 and -1 for Index 2.
                    if (bus_number == string.Empty)
                    {
                        bus_number = "-1";
                    }

                    bus_segments[i] = new XElement("PCIBusSegment",
                        new XAttribute("Index", mPciBusSegments[i].ToString()),
                        new XAttribute("BusNumber", bus_number));
                }

                // The element is a Chassis with Desc_File, Model and Vendor attributes and a
                // PCIBusSegments child holding the segments; a null selected vendor throws here
                // and is reported through Message.
                var chassis = new XElement("Chassis",
                    new XAttribute("Desc_File", mChassisConfigFile),
                    new XAttribute("Model", mSelectedModel),
                    new XAttribute("Vendor", mSelectedVendor.VendorName),
                    new XElement("PCIBusSegments", bus_segments));

                if (mChassisDocument != null)
                {
                    // A duplicate leaves both the document and the file untouched and only sets a
                    // message.
                    if (!IsDuplicateChassis(chassis))
                    {
                        mChassisDocument.Root.Add(chassis);
                        if (!String.IsNullOrEmpty(mPxi1ChassisFile))
                        {
                            // The file is rewritten on every successful add, so each added chassis
                            // is on disk without needing FinishCommand.
                            mChassisDocument.Save(mPxi1ChassisFile);
                        }

                        this.Message = Resources.MessageChassisAdded;
                    }
                    else
                    {
                        this.Message = Resources.MessageDuplicateChassis;
                    }
                }
                else
                {
                    this.Message = "The chassis file is not available, so the chassis was not added.";
                    result = false;
                }
            }
            catch (Exception ex)
            {
                this.Message = ex.Message;
                result = false;
            }
            finally
            {
                // Runs on success, on a duplicate and on failure alike, so a failed save also
                // clears the dirty flag.
                this.SetClean();
            }

            // False only when an exception was caught; a duplicate still counts as success.
            return result;
        }

        /// <summary>
        /// Determines whether the chassis is a duplicated chassis in the chassis XML file.
        /// </summary>
        /// <param name="chassis">The XML chassis element.</param>
        /// <returns>True if duplicated, false if not.</returns>
        private bool IsDuplicateChassis(XElement chassis)
        {
            bool duplicate = false;

            if (chassis != null)
            {
                foreach (XElement element in mChassisDocument.Root.Elements())
                {
                    if (element != null)
                    {
                        // Each direct child of the root is compared by Vendor, Model and bus
                        // segments; Desc_File takes no part in the match.
                        if ((element.Attribute("Vendor").Value == chassis.Attribute("Vendor").Value) &&
                            (element.Attribute("Model").Value == chassis.Attribute("Model").Value) &&
                            (this.SamePCIBusSegments(chassis.Element("PCIBusSegments").Elements(), element.Element("PCIBusSegments").Elements())))
                        {
                            duplicate = true;
                            break;
                        }
                    }
                }
            }

            return duplicate;
        }

        /// <summary>
        /// Determines whether the PCI bus segments are the same.
        /// </summary>
        /// <param name="busSegments1">The PCI bus segments.</param>
        /// <param name="busSegments2">The PCI bus segments.</param>
        /// <returns>True if the PCI bus segments are the same, false if not.</returns>
        private bool SamePCIBusSegments(IEnumerable<XElement> busSegments1, IEnumerable<XElement> busSegments2)
        {
            bool same = false;

            // Lists with different element counts are never treated as the same; with equal counts
            // the result comes from comparing BusNumber values between the two lists.
            if ((busSegments1 != null) &&
                (busSegments2 != null) &&
                (busSegments1.Count() == busSegments2.Count()))
            {
                same = true;
                foreach (XElement segment1 in busSegments1)
                {
                    if (segment1 != null)
                    {
                        bool found = false;
                        foreach (XElement segment2 in busSegments2)
                        {
                            if ((segment2 != null) &&
                                ((string)segment2.Attribute("Index") == (string)segment1.Attribute("Index")) &&
                                (segment2.Attribute("BusNumber").Value == segment1.Attribute("BusNumber").Value))
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            same = false;
                            break;
                        }
                    }
                }
            }

            return same;
        }

        /// <summary>
        /// Updates the PCI device tree view and chassis information.
        /// </summary>
        private void UpdatePCITreeViewAndChassisInfo()
        {
            // Selecting the first vendor starts the UpdateModels, UpdateConfigFile and
            // UpdateChassisInfo chain that fills the chassis fields.
            this.SelectedVendor = mVendors.FirstOrDefault();

            ArrayList allDev = new ArrayList();
            ArrayList rootDev = new ArrayList();

            // The device info set handle is created, used to fill allDev and rootDev, and then
            // destroyed; only the DeviceInfo lists are used afterwards.
            IntPtr hdVendorDevicesInfo = SetupAPIWrapper.CreatePCIClassDeviceInfoSet();
            SetupAPIWrapper.GetAllPCIDevices(hdVendorDevicesInfo, allDev, rootDev);
            SetupAPIWrapper.DestroyPCIClassDeviceInfoSet(hdVendorDevicesInfo);

            this.mDevices.Clear();
            // Devices on bus 0 are never tree roots; every other device is passed to
            // AddDevToTreeView, which adds it as a root only when its parent is not listed.
            foreach (DeviceInfo dev in allDev)
            {
                if ((dev != null) && (dev.Bus_num != 0))
                {
                    AddDevToTreeView(dev, allDev);
                }
            }
        }

        /// <summary>
        /// Updates the chassis information.
        /// </summary>
        private void UpdateChassisInfo()
        {
            StringBuilder vendor = new StringBuilder();
            StringBuilder model = new StringBuilder();
            // Reset before the call so that a description file yielding no segments leaves zero
            // segments rather than the previous model's.
            this.mPciBusSegments = new int[0];
            string[] comments = new string[0];

            // ProcessChassisDescFile fills the vendor and model read from the file, plus segment
            // and comment arrays of matching length.
            Utility.ProcessChassisDescFile(this.mChassisConfigFile, vendor, model, ref this.mPciBusSegments, ref comments);

            // Labels change only when the file's vendor and model equal the current selection;
            // otherwise the labels and fields are left as they were.
            if (vendor.ToString().Equals(mSelectedVendor.VendorName) &&
                model.ToString().Equals(mSelectedModel))
            {
                if (mPciBusSegments.Length == 0)
                {
                    PciBus1Name = String.Empty;
                    PciBus1Content = String.Empty;
                    PciBus2Name = String.Empty;
                    PciBus2Content = String.Empty;
                    PciBus3Name = String.Empty;
                    PciBus3Content = String.Empty;
                }

                if (mPciBusSegments.Length == 1)
                {
                    // Each label is the segment index followed by its comment; e.g. index 2 with
                    // comment " (left)" gives "PCI Bus Segment 2 (left):". Contents are cleared so
                    // numbers typed for the previous model do not carry over.
                    PciBus1Name = "PCI Bus Segment " + mPciBusSegments[0].ToString() + comments[0] + ":";
                    PciBus1Content = String.Empty;
                    PciBus2Name = String.Empty;
                    PciBus2Content = String.Empty;
                    PciBus3Name = String.Empty;
                    PciBus3Content = String.Empty;
                }

                if (mPciBusSegments.Length == 2)
                {
                    PciBus1Name = "PCI Bus Segment " + mPciBusSegments[0].ToString() + comments[0] + ":";
                    PciBus1Content = String.Empty;
                    PciBus2Name = "PCI Bus Segment " + mPciBusSegments[1].ToString() + comments[1] + ":";
                    PciBus2Content = String.Empty;
                    PciBus3Name = String.Empty;
                    PciBus3Content = String.Empty;
                }

                if (mPciBusSegments.Length == 3)
                {
                    PciBus1Name = "PCI Bus Segment " + mPciBusSegments[0].ToString() + comments[0] + ":";
                    PciBus1Content = String.Empty;
                    PciBus2Name = "PCI Bus Segment " + mPciBusSegments[1].ToString() + comments[1] + ":";
                    PciBus2Content = String.Empty;
                    PciBus3Name = "PCI Bus Segment " + mPciBusSegments[2].ToString() + comments[2] + ":";
                    PciBus3Content = String.Empty;
                }
            }
        }

        /// <summary>
        /// Validates the PCI bus.
        /// </summary>
        /// <returns>True if validated, False if not.</returns>
        private bool ValidatePciBus()
        {
            // Null means no description file has been processed yet, so Add stays unavailable.
            if (this.mPciBusSegments == null)
            {
                return false;
            }

            int numPciSegments = mPciBusSegments.Length;
            int busNumber = -1;

            // Each labelled field must parse as an Int32 of zero or more; "7" passes, while "",
            // "-1" and "abc" fail. Zero segments, or more than three, pass with nothing checked.
            if (numPciSegments == 1)
            {
                if (string.IsNullOrEmpty(this.PciBus1Content) ||
                    !Int32.TryParse(this.PciBus1Content, out busNumber) ||
                    busNumber < 0)
                {
                    return false;
                }
            }
            else if (numPciSegments == 2)
            {
                if (string.IsNullOrEmpty(this.PciBus1Content) ||
                    !Int32.TryParse(this.PciBus1Content, out busNumber) ||
                    busNumber < 0 ||
                    string.IsNullOrEmpty(this.PciBus2Content) ||
                    !Int32.TryParse(this.PciBus2Content, out busNumber) ||
                    busNumber < 0)
                {
                    return false;
                }
            }
            else if (numPciSegments == 3)
            {
                if (string.IsNullOrEmpty(this.PciBus1Content) ||
                    !Int32.TryParse(this.PciBus1Content, out busNumber) ||
                    busNumber < 0 ||
                    string.IsNullOrEmpty(this.PciBus2Content) ||
                    !Int32.TryParse(this.PciBus2Content, out busNumber) ||
                    busNumber < 0 ||
                    string.IsNullOrEmpty(this.PciBus3Content) ||
                    !Int32.TryParse(this.PciBus3Content, out busNumber) ||
                    busNumber < 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Finds the chassis description file path.
        /// </summary>
        /// <returns>The chassis description file path.</returns>
        private string FindChassisDescFilePath()
        {
            string regpath = @"SOFTWARE\PXISA\CurrentVersion";
            string folder_name = string.Empty;

            try
            {
                // The 32-bit registry view is used, so on 64-bit Windows the value is read from
                // the WOW6432Node branch.
                using (RegistryKey local_machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    if (local_machine != null)
                    {
                        using (RegistryKey key = local_machine.OpenSubKey(regpath, false))
                        {
                            if (key != null)
                            {
                                object keyvalue = key.GetValue("ChassisDescriptionFilePath");
                                if (keyvalue != null)
                                {
                                    folder_name = (string)keyvalue;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Empty when the key or value is missing or any registry error occurs; Initialize
            // treats empty as not set.
            return folder_name;
        }

        /// <summary>
        /// Finds all chassis vendors and models based on the found chassis description (.ini) files.
        /// </summary>
        /// <param name="folder_name">The PXISA chassis description folder name.</param>
        /// <param name="vendors">The ObservableCollection of chassis vendors.</param>
        private void FindChassisVendorsModels(string folder_name, ObservableCollection<ChassisVendor> vendors)
        {
            if (!Directory.Exists(folder_name))
            {
                return;
            }

            List<RawChassisFromFile> raws = new List<RawChassisFromFile>();

            try
            {
                var vendor = string.Empty;
                var model = string.Empty;
                var busnumber = string.Empty;

                // Every file directly in the folder is read as an ini file, whatever its
                // extension; only those with non-empty Vendor, Model and PCIBusSegmentList values
                // in the Chassis section are kept.
                foreach (string file_name in Directory.GetFiles(folder_name, "*", SearchOption.TopDirectoryOnly))
                {
                    IniFileProcessor processor = new IniFileProcessor(file_name);

                    vendor = processor.IniReadValue("Chassis", "Vendor");
                    model = processor.IniReadValue("Chassis", "Model");
                    busnumber = processor.IniReadValue("Chassis", "PCIBusSegmentList");

                    if ((vendor.Length > 0) && (model.Length > 0) && (busnumber.Length > 0))
                    {
                        var raw = new RawChassisFromFile();
                        raw.ChassisIniFile = file_name;
                        raw.Vendor = vendor;
                        raw.Model = model;

                        raws.Add(raw);
                    }
                }
            }
            catch
            {
            }

            // Files collected before any error in the scan are still grouped here, because the
            // catch above leaves raws intact.
            if (vendors != null)
            {
                ChassisVendor chassis_vendor;

                foreach (RawChassisFromFile raw in raws)
                {
                    // Lookup is by exact, case-sensitive vendor name, so "Acme" and "ACME" become
                    // separate vendors. Each file adds one "Model,path" entry, so two files for
                    // the same model give two entries.
                    chassis_vendor = FindChassisVendor(raw.Vendor, this.mVendors);

                    if (chassis_vendor == null)
                    {
                        chassis_vendor = new ChassisVendor();
                        chassis_vendor.VendorName = raw.Vendor;
                        chassis_vendor.ModelList.Add(raw.Model + "," + raw.ChassisIniFile);
                        vendors.Add(chassis_vendor);
                    }
                    else
                    {
                        chassis_vendor.ModelList.Add(raw.Model + "," + raw.ChassisIniFile);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the chassis vendor based on the vendor name.
        /// </summary>
        /// <param name="vendor_name">The vendor name.</param>
        /// <param name="vendors">The ObservableCollection of chassis vendors.</param>
        /// <returns>The found chassis vendor if found, otherwise null.</returns>
        private ChassisVendor FindChassisVendor(string vendor_name, ObservableCollection<ChassisVendor> vendors)
        {
            // Null or empty names always give null; otherwise the first vendor with an equal name
            // is returned.
            if ((vendors != null) && (vendor_name != null) && (vendor_name != string.Empty))
            {
                foreach (ChassisVendor chassis_vendor in vendors)
                {
                    if (chassis_vendor.VendorName.Equals(vendor_name))
                    {
                        return chassis_vendor;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Adds the device into PCI tree view.
        /// </summary>
        /// <param name="device">The DeviceInfo object.</param>
        /// <param name="PCIDevs">The ArrayList with all native PCI devices.</param>
        private void AddDevToTreeView(DeviceInfo device, ArrayList PCIDevs)
        {
            // A device becomes a root only if it has a parent ID and that parent is not found on a
            // nonzero bus, e.g. a device on bus 2 whose parent sits on bus 0; devices with a
            // listed parent appear inside that parent's subtree instead.
            if ((device.ParentDevInstID > 0) && (this.FindDeviceParent(device, PCIDevs) == null))
            {
                // CreateViewModel returns null for a device already placed under an earlier root,
                // so the device is not added twice.
                DeviceViewModel device_view_model = DeviceViewModel.CreateViewModel(device);

                if (device_view_model != null)
                {
                    this.mDevices.Add(device_view_model);
                }
            }
        }

        /// <summary>
        /// Finds the device parent in the ArrayList with all native PCI devices.
        /// </summary>
        /// <param name="currentDevice">The current device.</param>
        /// <param name="PCISysDevs">The ArrayList of all native PCI devices.</param>
        /// <returns>The found device.</returns>
        private DeviceInfo FindDeviceParent(DeviceInfo currentDevice, ArrayList PCISysDevs)
        {
            DeviceInfo foundDevice = null;

            // Returns the first device with the parent's instance ID on a nonzero bus, or null
            // when there is no parent ID or no device matches.
            if (currentDevice != null && currentDevice.ParentDevInstID > 0)
            {
                foreach (DeviceInfo device in PCISysDevs)
                {
                    //children device info is perserved via the ChildrenList inside DeviceInfo class
                    //need to filter out the ChildrenList 
                    if (device != null && device.DevInstID == currentDevice.ParentDevInstID && device.Bus_num != 0)
                    {
                        foundDevice = device;
                        break;
                    }
                }
            }

            return foundDevice;
        }

        /// <summary>
        /// Updates the models from the selected chassis vendor.
        /// </summary>
        private void UpdateModels()
        {
            this.mModels.Clear();

            // With no vendor, Models stays empty and the description file and segment fields keep
            // their last values.
            if (mSelectedVendor == null)
            {
                return;
            }

            char[] split_by = { ',' };

            // Cleared first so that a vendor with no models does not keep the previous vendor's
            // description file.
            this.ChassisConfigFile = string.Empty;

            foreach (string ss in mSelectedVendor.ModelList)
            {
                // Only the model part before the first comma is shown, e.g. "ModelX,C:\Desc\x.ini"
                // shows "ModelX"; Models keeps the ModelList order, which UpdateConfigFile relies
                // on.
                this.mModels.Add(ss.Split(split_by)[0]);
            }

            // Setting the first model triggers UpdateConfigFile through the SelectedModel setter.
            this.SelectedModel = this.mModels.FirstOrDefault();
        }

        /// <summary>
        /// Updates the configuration file.
        /// </summary>
        private void UpdateConfigFile()
        {
            // A null or empty model, e.g. for a vendor with no models, returns before ModelList is
            // indexed.
            if (string.IsNullOrEmpty(mSelectedModel))
            {
                return;
            }

            char[] split_by = { ',' };
            // A model's position in Models is its index in ModelList because both share one order;
            // IndexOf returns the first match, so duplicate model names resolve to the first file.
            int model_index = this.mModels.IndexOf(this.SelectedModel);
            this.ChassisConfigFile = this.SelectedVendor.ModelList[model_index].Split(split_by)[1];

            // Rereads the description file so the segment labels follow the new model.
            this.UpdateChassisInfo();
        }

        /// <summary>
        /// Sets the data to be dirty.
        /// </summary>
        private void SetDirty()
        {
            mIsDirty = true;
        }

        /// <summary>
        /// Sets the data not to be dirty.
        /// </summary>
        private void SetClean()
        {
            mIsDirty = false;
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Handles the exiting event.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The CancelEventArgs object.</param>
        public void OnClosing(object sender, CancelEventArgs e)
        {
            // Only unsaved edits prompt: Cancel keeps the window open, Yes saves and keeps the
            // window open if Save fails, and No closes without saving.
            if (this.mIsDirty)
            {
                var result = System.Windows.Forms.MessageBox.Show(
                    "Do you want to save your changes?",
                    "Add PXI Chassis",
                    MessageBoxButtons.YesNoCancel);

                switch (result)
                {
                    case System.Windows.Forms.DialogResult.Cancel:
                        e.Cancel = true;
                        break;
                    case System.Windows.Forms.DialogResult.Yes:
                        if (!this.Save())
                        {
                            e.Cancel = true;
                        }

                        break;
                }
            }
        }
        #endregion
    }
}
