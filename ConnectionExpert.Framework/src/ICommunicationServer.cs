using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ConnectionExpert.Framework
{
  /// <summary>
  /// Server side of the communication: handles requests and publishes changes.
  /// </summary>
  public interface ICommunicationServer
  {
    IDictionary<string, Action<RequestContext>> RequestHandlers { get; }

    void Initialize();
    Task InitializeAsync();
    void Start();
    Task StartAsync();
    void Stop();
    Task StopAsync();

    void Publish(CommunicationResponse response);
    Task PublishAsync(CommunicationResponse response);
  }
}
