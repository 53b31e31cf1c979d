namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Provides interface for working with notify validation.
    /// </summary>
    public interface INotifyValidation
    {
        /// <summary>
        /// Gets or sets a value indicating whether indicates if error occurs.
        /// </summary>
        /// <value>
        ///   <c>true</c> if has error; otherwise, <c>false</c>.
        /// </value>
        bool HasError { get; set; }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        /// <value>
        /// The error message.
        /// </value>
        string ErrorMessage { get; set; }
    }
}
