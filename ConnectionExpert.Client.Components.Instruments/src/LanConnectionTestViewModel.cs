using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.Client.Presentation;
using Connectivity.Common;
using Connectivity.Presentation;
using System;
using System.Text;
using System.Windows.Input;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Provides a view model for managing LAN connection tests, including state tracking and test execution logic
    /// associated with the EnterAddressViewModel.
    /// </summary>
    /// <remarks>The LanConnectionTestViewModel class encapsulates all properties and commands necessary
    /// for initiating, monitoring, and presenting the results of LAN connection tests within the application. It
    /// exposes properties to indicate test status, allowed states, and detailed test results, as well as commands for
    /// test execution. This class is typically used in scenarios where LAN connectivity needs to be verified through a
    /// user interface, such as network diagnostics or configuration tools.</remarks>
    public class LanConnectionTestViewModel : ConnectionTestViewModel
    {
        private IServiceProvider mServiceProvider;
        private IApiService mApiService;
        private ICommand mTestCommand;
        private bool mIsAllowIdn = true;
        private string mTestMessage = string.Empty;
        private EnterAddressViewModel mParent;

        public LanConnectionTestViewModel(IServiceProvider serviceProvider, EnterAddressViewModel parent)
        {
            mServiceProvider = serviceProvider;
            mApiService = mServiceProvider.GetService<IApiService>();
            mParent = parent;
        }

        /// <summary>
        /// Gets or sets a value indicating whether IDN is allowed for the selected cluster.
        /// </summary>
        /// <remarks>When the value of this property changes, the corresponding property in the parent's
        /// selected cluster is updated to maintain consistency. This property supports notifications for property changes via
        /// INotifyPropertyChanged.</remarks>
        public bool IsAllowIdn
        {
            get
            {
                return mIsAllowIdn;
            }

            set
            {
                if (mIsAllowIdn != value)
                {
                    mIsAllowIdn = value;

                    OnPropertyChanged(nameof(IsAllowIdn));

                    LanAddressClusterViewModel cluster = mParent.SelectedCluster;
                    if (cluster != null)
                    {
                        if (cluster.AllowIdn != mIsAllowIdn)
                        {
                            cluster.AllowIdn = mIsAllowIdn;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets a message describing the result of a test operation.
        /// </summary>
        /// <remarks>Setting this property triggers property change notification. This property is
        /// typically used to display feedback from validation or test operations in the user
        /// interface.</remarks>
        public string TestMessage
        {
            get
            {
                return mTestMessage;
            }

            set
            {
                if (mTestMessage != value)
                {
                    mTestMessage = value;
                    OnPropertyChanged(nameof(TestMessage));
                }
            }
        }

        /// <summary>
        /// Updates the state and status of the test command based on current conditions.
        /// </summary>
        /// <remarks>Call this method to refresh the command status, typically after changes in the
        /// underlying test conditions. This ensures that the command state accurately reflects whether it can be
        /// executed.</remarks>
        internal void UpdateStatus()
        {
            TestCommand.TryRaiseCanExecuteChanged();
        }

        /// <summary>
        /// Gets the command that initiates testing of LAN connections.
        /// </summary>
        /// <remarks>The command is only available when the parent's <c>HostnameOrIpAddress</c>
        /// property is not empty. Invoking the command triggers the testing of current LAN connections. The command
        /// state updates automatically based on the validity of the target address.</remarks>
        public ICommand TestCommand
        {
            get
            {
                if (mTestCommand == null)
                {
                    mTestCommand = new DelegateCommand(() =>
                    {
                        TestConnections();
                    },
                    () =>
                    {
                        return !string.IsNullOrEmpty(mParent.HostnameOrIpAddress);
                    });

                    mTestCommand.TrySetCommandName(nameof(LanConnectionTestViewModel) + "_" + nameof(TestCommand));
                }

                return mTestCommand;
            }
        }

        /// <summary>
        /// Initiates an asynchronous test of all LAN connections associated with the selected cluster and addresses.
        /// </summary>
        /// <remarks>If no cluster is selected, the method returns without performing any tests. For each
        /// valid address and agent name, a manual device verification is performed using the configured API service.
        /// The results of each verification are concatenated and stored in the <c>TestMessage</c> property. The method
        /// handles both initiation and completion of the testing process by invoking <c>BeginTesting</c> and
        /// <c>EndTesting</c> as appropriate.</remarks>
        private async void TestConnections()
        {
            var cluster = mParent.SelectedCluster;
            if (cluster == null)
            {
                return;
            }

            BeginTesting();
            TestMessage = SR.GetString("LabelTestStatus_Testing");

            var addrs = mParent.GetSelectedAddresses(new LanAddressClusterViewModel[] { cluster });
            var resultList = new System.Collections.Generic.List<string>();
            foreach (var addr in addrs)
            {
                var agentName = addr.Model?.AgentName;
                var visaAddress = addr.Model?.VisaAddress;
                if (!string.IsNullOrEmpty(agentName) && !string.IsNullOrEmpty(visaAddress))
                {
                    var name = "LAN instrument".Combine(" ").Combine(visaAddress);
                    var result = await mApiService.VerifyDeviceManuallyAsync(agentName, name, addr.Model, 25000);
                    string ret = visaAddress.Combine(Environment.NewLine)
                                            .Combine(result.VerifyStatus?.ToString())
                                            .Combine(" ")
                                            .Combine(result.VerifyDetails)
                                            .Combine(Environment.NewLine);
                    resultList.Add(ret);
                }
            }

            StringBuilder builder = new StringBuilder();
            resultList.ForEach(ret =>
            {
                builder.Append(ret).Append(Environment.NewLine);
            });

            TestMessage = builder.ToString().TrimEnd();
            EndTesting();
        }
    }
}
