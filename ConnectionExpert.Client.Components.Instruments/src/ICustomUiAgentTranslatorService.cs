using Dorbelio.ConnectionExpert.CustomUiAgentTranslation;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Provides interface for working with <see cref="ICustomUiAgentTranslator"/>.
    /// </summary>
    public interface ICustomUiAgentTranslatorService
    {
        /// <summary>
        /// Sets custom IO agent UI provider.
        /// </summary>
        /// <param name="translator">The custom UI Agent translator must be implements <see cref="ICustomUiAgentTranslator"/>.</param>
        void SetTranslator(ICustomUiAgentTranslator translator);

        /// <summary>
        /// Try get <see cref="ICustomUiAgentTranslator"/> by I/O agent type.
        /// </summary>
        /// <param name="ioAgentType">The IO agent type.</param>
        /// <param name="translator">Target UI provider that can be null.</param>
        /// <returns>If exist return true; otherwise, return false.</returns>
        bool TryGetTranslator(
            System.Type ioAgentType,
            out ICustomUiAgentTranslator translator);
    }
}
