/*
 * Declares the disposable contract for one interactive instrument I/O session: connecting to a
 * device address in a given mode, writing commands, reading replies, cancelling I/O, reading the
 * status byte, querying system errors, clearing the device, and reading or changing the timeout
 * and end-of-line settings. Results go back through the response object passed to each method
 * rather than through return values.
 */
using System;

namespace ConnectionExpert.Server.Components.InteractiveIO
{
    public interface IIOProxy: IDisposable
    {
        bool IsConnected { get; }
        void OpenConnection(string deviceAddress, int mode, OperationResponse optResponse);
        void CloseConnection(OperationResponse optResponse);
        void SendCommandToInstrument(string command, OperationResponse optResponse);
        void ReadResponseFromInstrument(OperationResponse optResponse);
        void SendCommandAndReadResponse(string command, OperationResponse optResponse);
        void CancelIO(OperationResponse optResponse);
        void GetIIOConfiguration(GetIIOConfigurationResponse iioConfigurationResponse);
        void UpdateIIOConfiguration(int timeout, string eolSequence, OperationResponse optResponse);
        void ReadStb(OperationResponse optResponse);
        void QuerySystemError(OperationResponse optResponse);
        void DeviceClear(OperationResponse optResponse);

        DateTime LastTimeCalled { get; }
    }
}
