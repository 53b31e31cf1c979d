/*
 * Contract for a disposable host that exposes its services, starts synchronously or asynchronously
 * and stops asynchronously with cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Connectivity.Communication
{
    public interface IWebHost : IDisposable
    {
        IServiceProvider ApplicationServices { get; }

        void Start();

        Task StartAsync(CancellationToken cancellationToken = default(CancellationToken));
        Task StopAsync(CancellationToken cancellationToken = default(CancellationToken));
    }
}
