/*
 * Holds the fixed string keys for the interactive I/O operations, each made of the
 * "InteractiveIO_" prefix followed by an operation name. The keys cover opening, closing and
 * disconnecting a device, sending and reading, clearing the device, status-byte and system-error
 * queries, getting and saving configuration, and stopping the current I/O. Because the fields are
 * const, their values are compiled into each assembly that uses them, so a changed value needs
 * those callers rebuilt.
 */
namespace ConnectionExpert.Server.Components.InteractiveIO
{
    public class KnownConstants
    {
        public const string DisconnectDevice = "InteractiveIO_DisconnectDevice";
        public const string OpenDevice = "InteractiveIO_OpenDevice";
        public const string CloseDevice = "InteractiveIO_CloseDevice";
        public const string SendCommand = "InteractiveIO_SendCommand";
        public const string ReadResponse = "InteractiveIO_ReadResponse";
        public const string SendAndRead = "InteractiveIO_SendAndRead";
        public const string DeviceClear = "InteractiveIO_DeviceClear";
        public const string ReadStb = "InteractiveIO_ReadStb";
        public const string QuerySystemError = "InteractiveIO_QuerySystemError";
        public const string GetConfiguration = "InteractiveIO_GetConfiguration";
        public const string SaveConfiguration = "InteractiveIO_SaveConfiguration";
        public const string StopCurrentIO = "InteractiveIO_StopCurrentIO";
        public const string SendReadProcess = "InteractiveIO_SendReadProcess";
    }
}
