namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Provides interface for working with GPIB model.
    /// </summary>
    public interface IGpibModelProvider
    {
        /// <summary>
        /// Gets the GPIB model.
        /// </summary>
        GpibInstrumentMetadata Model { get; }
    }
}
