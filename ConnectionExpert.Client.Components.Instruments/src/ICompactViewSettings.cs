namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Provides interface for working with view setting.
    /// </summary>
    public interface ICompactViewSettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether is compact view.
        /// </summary>
        bool IsCompactView { get; set; }
    }
}
