namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Provides interface for working with interface list notify message.
    /// </summary>
    public interface IInterfaceListNotifyMessageService
    {
        /// <summary>
        /// Gets the empty notify message.
        /// </summary>
        /// <returns>The message, which is from current selected locator.</returns>
        string GetEmptyNotifyMessage();

        /// <summary>
        /// Shows the message.
        /// </summary>
        /// <param name="message">The message.</param>
        void ShowMessage(string message);
    }
}
