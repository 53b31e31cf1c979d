using System;
using System.Linq;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using Connectivity.Common;
using Xunit;

namespace Client.Tests
{
    public class ClientTests
    {
        private sealed class GpibEditor : InstrumentEditViewModel
        {
            public GpibEditor(IServiceProvider serviceProvider) : base(serviceProvider)
            {
            }

            public int[] FreeLus(int[] used, int current) => GenerateAvailableLuList(0, 5, used, current).ToArray();
        }

        private static IServiceProvider Services()
        {
            var services = new ServiceCollection();
            services.AddLogging();
            return services.BuildServiceProvider();
        }

        [Fact]
        public void EditorAcceptsAnEditOnlyWhenChangedAndOffersFreeLus()
        {
            var edit = new GpibEditor(Services());
            edit.Initialize(new DeviceModel { DeviceName = "GPIB0::5::INSTR", AgentName = "IoAgentGpibPci" });
            edit.IsDirty = false;
            Assert.True(edit.IsEdit);
            Assert.False(edit.CanAccept());
            edit.LogicalUnit = 7;
            Assert.True(edit.CanAccept());

            var add = new GpibEditor(Services());
            add.Initialize(new DeviceModel { DeviceName = "GPIB instrument", AgentName = "IoAgentGpibPci" });
            add.IsDirty = false;
            Assert.False(add.IsEdit);
            Assert.True(add.CanAccept());

            // The interface's own LU stays offered although it is in use.
            Assert.Equal(new[] { 0, 2, 4 }, add.FreeLus(new[] { 1, 2, 3 }, 2));
        }

        [Fact]
        public void InstrumentStateFollowsItsAddresses()
        {
            var instrument = new InstrumentViewModel(null);
            var offline = new RawAddressModel { VisaAddress = "TCPIP0::a::inst0::INSTR", DisplayState = "Failed" };
            var reserved = new RawAddressModel { VisaAddress = "TCPIP0::a::hislip0::INSTR", DisplayState = "Warning" };
            instrument.BindModel(new RawInstrumentModel { Id = "a", Model = "X1" }, new[] { offline, reserved });
            Assert.Equal(WorkStatus.Reserved, instrument.WorkStatus);

            reserved.DisplayState = "Verified";
            instrument.UpdateStatus();
            Assert.Equal(WorkStatus.Online, instrument.WorkStatus);
        }
    }
}
