/*
 * Supports a dialog in which the user picks a PCI bus segment. NodeViewModel holds the bus number,
 * the list of segments and the chosen segment. Its submit command raises PCIBridgeSelected with a
 * PCIBridgeSelectedEventArg built from the bus number and chosen segment as they are at that
 * moment. MouseDoubleClick is an attached behavior that lets XAML run a command, with an attached
 * parameter, when a selected TreeViewItem is double-clicked. PCIBusSegment is a plain
 * index-and-bus pair.
 */
using Dorbelio.GartaLin.Connectivity;
using Keysight.Ccl.Wsl.UI;
using Microsoft.Practices.Prism.Commands;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dorbelio.GartaLin.Connectivity
{
    /// <summary>
    /// Interaction logic for NodeView.xaml
    /// </summary>
    public partial class NodeView : WslDialog
    {
        public NodeView()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Exposes the chosen bus number and segment to the dialog's bindings. Each setter raises
    /// OnPropertyChanged only when the value actually differs, so assigning the current value
    /// causes no update.
    /// </summary>
    public class NodeViewModel : ViewModel
    {
        /// <summary>
        /// Raised by the submit command. Listeners receive the bus number and selected segment as
        /// they stand at the moment of submission.
        /// </summary>
        public event PCIBridgeSelectedHandler PCIBridgeSelected;
        private int mPciBusNumber;
        private int mSelectedBusSegment;
        private int[] mPciBusSegments = new int[] { };
        private readonly ObservableCollection<string> mBusSegments = new ObservableCollection<string>();
        private ICommand mSubmitCommand;

        public NodeViewModel() { }
        public int PciBusNumber
        {
            get { return mPciBusNumber; }
            set
            {
                if (mPciBusNumber != value)
                {
                    mPciBusNumber = value;
                    OnPropertyChanged("PciBusNumber");
                }
            }
        }

        public int SelectedBusSegment
        {
            get { return mSelectedBusSegment; }
            set
            {
                if (mSelectedBusSegment != value)
                {
                    mSelectedBusSegment = value;
                    OnPropertyChanged("SelectedBusSegment");
                }
            }
        }

        /// <summary>
        /// Compared by reference, so changing elements inside the current array, or assigning the
        /// same array again, sends no change notification. Assign a new array to refresh bindings.
        /// </summary>
        public int[] PciBusSegments
        {
            get { return mPciBusSegments; }
            set
            {
                if (mPciBusSegments != value)
                {
                    mPciBusSegments = value;
                    OnPropertyChanged("PciBusSegments");
                }
            }
        }

        /// <summary>
        /// The collection instance itself never changes, so bindings see additions and removals
        /// through its own change events.
        /// </summary>
        public ObservableCollection<string> BusSegments
        {
            get { return mBusSegments; }
        }

        /// <summary>
        /// Created on first read and reused afterwards. The always-true predicate means the command
        /// is never disabled, yet its CanExecuteChanged still hooks CommandManager.RequerySuggested
        /// because a predicate is present.
        /// </summary>
        public ICommand SubmitCommand
        {
            get
            {
                if (mSubmitCommand == null)
                {
                    mSubmitCommand = new RelayCommand(() => OnPCIBridgeSelected(), () => true);
                }
                return mSubmitCommand;
            }
        }

        private void OnPCIBridgeSelected()
        {
            // With no subscribers nothing happens. Otherwise a new argument object receives copies
            // of the two int values.
            if (PCIBridgeSelected != null)
                PCIBridgeSelected(this, new PCIBridgeSelectedEventArg()
                {
                    PCIBusNumber = this.PciBusNumber,
                    PCIBusSegNum = this.SelectedBusSegment
                });
        }
    }

    public class PCIBridgeSelectedEventArg
    {
        private int m_PCIBusNumber;
        private int m_PCIBusSegNum;

        public int PCIBusSegNum
        {
            get { return m_PCIBusSegNum; }
            set { m_PCIBusSegNum = value; }
        }

        public int PCIBusNumber
        {
            get { return m_PCIBusNumber; }
            set { m_PCIBusNumber = value; }
        }

        /// <summary>
        /// A newly built argument holds bus -1 and segment 0 until the object initializer in the
        /// view model overwrites both.
        /// </summary>
        public PCIBridgeSelectedEventArg()
        {
            m_PCIBusNumber = -1;
            m_PCIBusSegNum = 0;
        }
    }

    public class PCIBusSegment
    {
        private int index;
        private int busNumber;

        public int Index
        {
            get { return index; }
            set { index = value; }
        }

        public int BusNumber
        {
            get { return busNumber; }
            set { busNumber = value; }
        }

        /// <summary>
        /// Starts with index 0 and bus -1, the same defaults the event argument uses for its bus
        /// number.
        /// </summary>
        public PCIBusSegment()
        {
            index = 0;
            busNumber = -1;
        }
    }


    /// <summary>
    /// Setting DoubleClickCommand on a control wires its MouseDoubleClick event.
    /// DoubleClickParameter, set on the same element, supplies the value passed to Execute.
    /// </summary>
    public class MouseDoubleClick
    {
        public static readonly DependencyProperty DoubleClickCommandProperty =
            DependencyProperty.RegisterAttached("DoubleClickCommand", typeof(ICommand), typeof(MouseDoubleClick), new PropertyMetadata(null, OnDoubleClickCommandChanged));

        public static ICommand GetDoubleClickCommand(DependencyObject obj)
        {
            return (ICommand)obj.GetValue(DoubleClickCommandProperty);
        }

        public static void SetDoubleClickCommand(DependencyObject obj, ICommand value)
        {
            obj.SetValue(DoubleClickCommandProperty, value);
        }

        /// <summary>
        /// Subscribes only on a change from null to a command and unsubscribes only on a change
        /// from a command to null. Swapping one command for another keeps the single existing
        /// subscription, which still works because the handler reads the command at click time.
        /// Elements that are not a Control are ignored.
        /// </summary>
        private static void OnDoubleClickCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Control control = d as Control;

            if (control != null)
            {
                if (e.NewValue != null && e.OldValue == null)
                {
                    control.MouseDoubleClick += OnMouseDoubleClick;
                }
                else if (e.NewValue == null && e.OldValue != null)
                {
                    control.MouseDoubleClick -= OnMouseDoubleClick;
                }
            }
        }

        /// <summary>
        /// Reads the command and parameter from the clicked item itself and runs only when that
        /// item is selected. When nested items all see the double-click, only the selected one
        /// executes.
        /// </summary>
        private static void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var control = sender as TreeViewItem;
            if (control.IsSelected)
            {
                var command = control.GetValue(DoubleClickCommandProperty) as ICommand;
                var parameter = control.GetValue(DoubleClickParameterProperty);

                command.Execute(parameter);
                e.Handled = true;
            }
        }

        public static readonly DependencyProperty DoubleClickParameterProperty =
            DependencyProperty.RegisterAttached("DoubleClickParameter", typeof(object), typeof(MouseDoubleClick), new PropertyMetadata(null));

        public static object GetDoubleClickParameter(DependencyObject obj)
        {
            return obj.GetValue(DoubleClickParameterProperty);
        }

        public static void SetDoubleClickParameter(DependencyObject obj, object value)
        {
            obj.SetValue(DoubleClickParameterProperty, value);
        }
    }
}
