/*
 * Contract for the client end of the connection. It pairs synchronous and asynchronous calls to
 * initialize, start and stop it, sends requests with a timeout, subscribes handlers to topics, and
 * reports the link state through IsConnected.
 */
using System.Threading.Tasks;

namespace ConnectionExpert.Framework
{
  /// <summary>
  /// Client side of the communication with the server.
  /// </summary>
  public interface ICommunicationClient
  {
    bool IsConnected { get; }

    void Initialize();
    Task InitializeAsync();
    void Start();
    Task StartAsync();
    void Stop();
    Task StopAsync();

    void Send(CommunicationRequest request, int timeout);
    Task SendAsync(CommunicationRequest request, int timeout);

    void Subscribe(string topic, SubscribeResponseDelegate handler);
    void Unsubscribe(string topic, SubscribeResponseDelegate handler);
  }
}
