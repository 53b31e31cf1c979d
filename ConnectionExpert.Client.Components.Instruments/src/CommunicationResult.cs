namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Defines CommunicationResult
    /// </summary>
    /// <typeparam name="T">Result Type</typeparam>
    public class CommunicationResult<T>
    {
        /// <summary>
        /// Gets or sets a value indicating whether is success.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the result.
        /// </summary>
        public T Result { get; set; }
    }
}
