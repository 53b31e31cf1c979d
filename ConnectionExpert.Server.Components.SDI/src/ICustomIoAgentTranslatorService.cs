namespace ConnectionExpert.Server.Components.SDI
{
    using System;
    using System.Collections.Generic;
    using Dorbelio.ConnectionExpert.CustomIoAgentTranslation;

    /// <summary>
    /// Extended IO Agent translation service
    /// </summary>
    public interface ICustomIoAgentTranslatorService
    {
        /// <summary>
        /// Sets an exiting translator.
        /// </summary>
        ///
        /// <param name="translator"> The custom translator. </param>
        void SetTranslator(ICustomIoAgentTranslator translator);

        /// <summary>
        /// Gets translator with the specific IO Agent type.
        /// </summary>
        ///
        /// <param name="ioAgentType">   the IO Agent type. </param>
        /// <param name="translator">    out the translator. </param>
        ///
        /// <returns>
        /// True or False of whether a translator exists.
        /// </returns>
        bool TryGetTranslator(Type ioAgentType, out ICustomIoAgentTranslator translator);

        /// <summary>
        /// Gets all translators.
        /// </summary>
        /// <returns>
        /// All the translators.
        /// </returns>
        IEnumerable<ICustomIoAgentTranslator> GetAllTranslators();
    }
}
