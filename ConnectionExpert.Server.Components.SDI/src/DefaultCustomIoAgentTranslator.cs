namespace ConnectionExpert.Server.Components.SDI
{
    using Dorbelio.ConnectionExpert.CustomIoAgentTranslation;
    using Keysight.ConnectionExpert.Public;
    using System;

    /// <summary>
    /// This class translates from the Coordinator's agent interface to a ICustomIoAgent from TCE
    /// </summary>
    public class DefaultCustomIoAgentTranslator : ICustomIoAgentTranslator
    {
        #region Implementation of ICustomIoAgentTranslator
        /// <summary>
        /// Get the type of the class being translated
        /// </summary>
        /// <returns>the type of the class being translated</returns>
        public Type OriginType
        {
            get { return typeof(ICustomIoAgent); }
        }

        /// <summary>
        /// Translates the coordinator's agent interface into a ICustomIoAgent
        /// </summary>
        /// <param name="agent">the coordinator's agent reference</param>
        /// <returns>the results from the translation</returns>
        public ICustomIoAgent Translate(object agent)
        {
            return agent as ICustomIoAgent;
        }

        #endregion
    }
}
