/*
 * Asks the IO service controller to run its PXI re-enumeration command, logging failures through a
 * logger created from the injected factory instead of throwing.
 */
using ConnectionExpert.Native;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.PXI
{
    public class RestartKeysightPxiResourceManager
    {
        private readonly ILogger mLogger;
        /// <summary>
        /// Throws ArgumentNullException for a null factory.
        /// </summary>
        public RestartKeysightPxiResourceManager(ILoggerFactory loggerfactory)
        {
            if (loggerfactory == null)
            {
                throw new System.ArgumentNullException(nameof(loggerfactory));
            }
            this.mLogger = loggerfactory.CreateLogger<RestartKeysightPxiResourceManager>();
        }
        /// <summary>
        /// Access failures and all other exceptions are logged with their message and swallowed;
        /// the controller is disposed in finally on every path, and if CreateInstance returns null
        /// no command is sent.
        /// </summary>
        public void RequestEnumeration()
        {
            IoServiceController serviceController = null;
            try
            {
                serviceController = IoServiceController.CreateInstance();
                serviceController?.ExecuteCustomCommand(IoServiceController.Command.PxiHowReenumerate);
                return;
            }
            catch (System.UnauthorizedAccessException e)
            {
                string errorMessage = $"Security Exception trying to open PXIRM global event handle\n{e.Message}";
                this.mLogger.LogError(errorMessage);
                return;
            }
            catch (System.Exception e)
            {
                string errorMessage = $"Error trapped restarting the Keysight PXIRM\n{e.Message}";
                this.mLogger.LogError(errorMessage);
                return;
            }
            finally
            {
                serviceController?.Dispose();
            }
        }
    }
}
