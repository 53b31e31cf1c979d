namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Provides interface for working with instrument's commands.
    /// </summary>
    public interface IInstrumentsCommandProvider
    {
        /// <summary>
        /// Initializes instrument's commands.
        /// </summary>
        void Initialize();
    }
}
