/*
 * Parses VISA resource strings with VisaInfo and checks the interface type, board number,
 * parameters and the canonical address rebuilt from them. ParamArray is joined with "|", so each
 * expected string lists the fields between the board and the resource class. The canonical form
 * upper-cases the interface and class names, as the lower-case GPIB row shows, while a parameter
 * such as inst0 keeps its case.
 */
using Xunit;

namespace ConnectionExpert.Framework.Tests
{
    public class VisaInfoTests
    {
        [Theory]
        [InlineData("GPIB0::22::INSTR", VisaInterfaceType.GPIB, 0, "22", "GPIB0::22::INSTR")]
        [InlineData("gpib1::28::22::instr", VisaInterfaceType.GPIB, 1, "28|22", "GPIB1::28::22::INSTR")]
        [InlineData("USB0::0x2A8D::0x0101::MY0001::INSTR", VisaInterfaceType.USB, 0, "0x2A8D|0x0101|MY0001", "USB0::0x2A8D::0x0101::MY0001::INSTR")]
        [InlineData("TCPIP0::127.0.0.1::inst0::INSTR", VisaInterfaceType.TCPIP, 0, "127.0.0.1|inst0", "TCPIP0::127.0.0.1::inst0::INSTR")]
        [InlineData("TCPIP0::[fe80::1]::hislip0::INSTR", VisaInterfaceType.TCPIP, 0, "[fe80::1]|hislip0", "TCPIP0::[fe80::1]::hislip0::INSTR")]
        [InlineData("TCPIP0::127.0.0.1::5025::SOCKET", VisaInterfaceType.TCPIP, 0, "127.0.0.1|5025", "TCPIP0::127.0.0.1::5025::SOCKET")]
        [InlineData("ASRL2::INSTR", VisaInterfaceType.ASRL, 2, "", "ASRL2::INSTR")]
        [InlineData("VXI0::8::INSTR", VisaInterfaceType.VXI, 0, "8", "VXI0::8::INSTR")]
        [InlineData("GPIB-VXI0::16::INSTR", VisaInterfaceType.GPIBVXI, 0, "16", "GPIB-VXI0::16::INSTR")]
        [InlineData("PXI0::3-0.0::INSTR", VisaInterfaceType.PXI, 0, "3-0.0", "PXI0::3-0.0::INSTR")]
        [InlineData("PXI0::0::BACKPLANE", VisaInterfaceType.PXI, 0, "0", "PXI0::0::BACKPLANE")]
        [InlineData("GPIB27::INTFC", VisaInterfaceType.GPIB, 27, "", "GPIB27::INTFC")]
        public void ParsesTheAddressesOfEachInterfaceType(string address, VisaInterfaceType type, int board, string parameters, string canonical)
        {
            var info = new VisaInfo(address);

            Assert.False(info.ParseError);
            Assert.Equal(type, info.InterfaceType);
            Assert.Equal(board, info.BoardNumber);
            Assert.Equal(parameters, string.Join("|", info.ParamArray));
            Assert.Equal(canonical, info.VisaAddress);
        }

        [Theory]
        [InlineData("USB0::0x0957::::MY1::INSTR")]
        [InlineData("FOO0::1::INSTR")]
        [InlineData("")]
        public void MarksMalformedAddresses(string address)
        {
            Assert.True(new VisaInfo(address).ParseError);
        }

        [Fact]
        public void OtherSpellingsOfATypeGiveItsVisaName()
        {
            // Each alternative enum member maps to the same name as the main one.
            Assert.Equal("ASRL", VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.VISAINTF_ASRL));
            Assert.Equal("GPIB", VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.VisaRsrcGpib));
            Assert.Equal("GPIB-VXI", VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.GpibVxiModule));
            var socket = new VisaInfo("TCPIP0::127.0.0.1::5025::SOCKET");
            Assert.Equal(VisaResourceClass.socket, socket.ResourceClass);
            Assert.Equal("SOCKET", socket.ResourceClassString);
            // The SICL form puts the port after a comma and the host in brackets.
            Assert.Equal("TCPIP0,5025[127.0.0.1]", socket.GetSiclAddress("TCPIP0"));
        }
    }
}
