/*
 * Checks that the SendAsync overload taking a method name passes a failed send's exception on to
 * the caller that awaits it. DroppedClient implements the client interface with lifecycle members
 * that do nothing and a Send that always throws. Its SendAsync runs that Send on a task, so the
 * fault arrives through the returned task.
 */
using System;
using System.Threading.Tasks;
using ConnectionExpert.Framework;
using Xunit;

namespace ConnectionExpert.Framework.Tests
{
    public class CommunicationExtensionsTests
    {
        // A client whose connection has dropped: every send fails.
        private sealed class DroppedClient : ICommunicationClient
        {
            public bool IsConnected => false;
            public void Initialize() { }
            public Task InitializeAsync() => Task.CompletedTask;
            public void Start() { }
            public Task StartAsync() => Task.CompletedTask;
            public void Stop() { }
            public Task StopAsync() => Task.CompletedTask;
            public void Send(CommunicationRequest request, int timeout) => throw new InvalidOperationException("connection dropped");
            public Task SendAsync(CommunicationRequest request, int timeout) => Task.Run(() => Send(request, timeout));
            public void Subscribe(string topic, SubscribeResponseDelegate handler) { }
            public void Unsubscribe(string topic, SubscribeResponseDelegate handler) { }
        }

        [Fact]
        public async Task SendAsyncByMethodNameHandsTheSendFailureToTheCaller()
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => new DroppedClient().SendAsync("GetInstruments", null, r => { }, e => { }, 1000));
            Assert.Equal("connection dropped", error.Message);
        }
    }
}
