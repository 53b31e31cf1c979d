// Stand-in for the IVI VISA.NET formatted I/O layer (namespace Ivi.Visa.FormattedIO): only what this repo calls.
// This stand-in formats nothing and so buffers nothing; DiscardBuffers has no buffered data to drop.
namespace Ivi.Visa.FormattedIO
{
    public interface IMessageBasedFormattedIO
    {
        void DiscardBuffers();
    }

    public class MessageBasedFormattedIO : IMessageBasedFormattedIO
    {
        public MessageBasedFormattedIO(IMessageBasedSession session) { Session = session; }

        public IMessageBasedSession Session { get; private set; }

        public void DiscardBuffers() { }
    }
}
