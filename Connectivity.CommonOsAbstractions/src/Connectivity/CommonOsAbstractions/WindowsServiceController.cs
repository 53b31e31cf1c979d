/*
 * Wraps a Windows service controller for one named service behind the IServiceController
 * interface. If the controller cannot be constructed, the field stays null and every member falls
 * back to a no-op or a default: empty names and a Stopped status. Start and Stop check the current
 * status first, and Dispose closes and disposes the controller once.
 */
using System;
using System.ServiceProcess;

namespace Connectivity.CommonOsAbstractions;

internal class WindowsServiceController : IServiceController, IDisposable
{
    private ServiceController _serviceController;
    private bool disposedValue;

    public WindowsServiceController(string serviceName)
    {
        try
        {
            // Any construction failure is swallowed, leaving the field null.
            _serviceController = new(serviceName);
        }
        catch (Exception)
        {
        }
    }

    public string DisplayName
    {
        get => _serviceController != null ? _serviceController.DisplayName : string.Empty;
        set
        {
            if (_serviceController != null)
                _serviceController.DisplayName = value;
        }
    }

    public string ServiceName
    {
        get => _serviceController != null ? _serviceController.ServiceName : string.Empty;
        set
        {
            if (_serviceController != null)
                _serviceController.ServiceName = value;
        }
    }

    /// <summary>
    /// The cast relies on ServiceStatus sharing the numeric values of ServiceControllerStatus; a
    /// missing controller reports Stopped.
    /// </summary>
    public ServiceStatus Status => 
        _serviceController != null ? (ServiceStatus)_serviceController.Status : ServiceStatus.Stopped;

    public void Close() => _serviceController?.Close();

    public void Continue() => _serviceController?.Continue();

    public void ExecuteCommand(int command) => _serviceController?.ExecuteCommand(command);

    public void Pause() => _serviceController?.Pause();

    public void Start()
    {
        if (_serviceController != null)
        {
            // ServiceController.Start throws on a running service, so the call is skipped in that
            // case.
            if(!_serviceController.Status.Equals(ServiceControllerStatus.Running))
                _serviceController.Start();
        }
    }

    public void Start(string[] args) => _serviceController?.Start(args);

    public void Stop()
    {
        if (_serviceController != null)
        {
            // Likewise, Stop is skipped for a service that is already stopped.
            if(!_serviceController.Status.Equals(ServiceControllerStatus.Stopped))
                _serviceController.Stop();
        }
    }

    /// <summary>
    /// Waits at most 10 seconds; if the status is not reached, the controller throws a timeout
    /// exception to the caller.
    /// </summary>
    public void WaitForStatus(ServiceStatus status) => 
        _serviceController?.WaitForStatus((ServiceControllerStatus)status, new TimeSpan(0, 0, 10));

    /// <summary>
    /// Cleanup runs only once. There is no finalizer, so only an explicit Dispose releases the
    /// controller.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                if (_serviceController != null)
                {
                    _serviceController.Close();
                    _serviceController.Dispose();
                }
            }
        }

        disposedValue = true;
    }

    public void Dispose()
    {
        Dispose(true);
    }
}
