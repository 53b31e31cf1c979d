namespace ConnectionExpert.Server.Components.SDI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Dorbelio.ConnectionExpert.CustomIoAgentTranslation;

    /// <summary>
    /// This class wraps up the CustomIoAgentTranslator object into a service for other agents.
    /// </summary>
    public class CustomIoAgentTranslatorService : ICustomIoAgentTranslatorService
    {

        //For TCE:
        private const string KT_CUSTOM_AGENT = "Keysight.ConnectionExpert.Public.ICustomIoAgent";

        //For legacy ACE:
        private const string AG_CUSTOM_AGENT = "Agilent.ACE2.Public.ICustomIoAgent";

        /// <summary>
        /// local dictionary of translators, key is the origin type's fullname
        /// </summary>
        private IDictionary<string, ICustomIoAgentTranslator> _dictionary = new Dictionary<string, ICustomIoAgentTranslator>();

        /// <summary>
        /// Accepts a ITranslator object and stores it by origintype
        /// </summary>
        /// <param name="translator">the translator class to store</param>
        public void SetTranslator(ICustomIoAgentTranslator translator)
        {
            try
            {
                System.Threading.Monitor.Enter(_dictionary);
                Type originType = translator != null ? translator.OriginType : null;
                if (translator != null && originType != null)
                {
                    _dictionary[originType.FullName] = translator;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(_dictionary);
            }
        }

        /// <summary>
        /// Try to get the translator by sending in the type of the origin
        /// </summary>
        /// <param name="ioAgentType">the type of the origin to translate from</param>
        /// <param name="translator">the translator, or null if not found</param>
        /// <returns>true if found, false otherwise</returns>
        public bool TryGetTranslator(Type ioAgentType, out ICustomIoAgentTranslator translator)
        {
            bool result = false;
            translator = null;

            Type customAgent = ioAgentType?.FindInterfaces((t, obj) => t.FullName.ToLower() == KT_CUSTOM_AGENT.ToLower() || t.FullName.ToLower() == AG_CUSTOM_AGENT.ToLower(), "ICustomIoAgent").FirstOrDefault();

            if (customAgent != null)
            {
                try
                {
                    System.Threading.Monitor.Enter(_dictionary);
                    if (ioAgentType != null && _dictionary.ContainsKey(customAgent.FullName))
                    {
                        translator = _dictionary[customAgent.FullName]; //actually set the translator here
                        result = true;
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(_dictionary);
                }
            }

            return result;
        }

        /// <summary>
        /// returns list of all the translators
        /// </summary>
        /// <returns>list of translators</returns>
        public IEnumerable<ICustomIoAgentTranslator> GetAllTranslators()
        {
            List<ICustomIoAgentTranslator> allTranslators = new List<ICustomIoAgentTranslator>();

            try
            {
                System.Threading.Monitor.Enter(_dictionary);

                foreach (KeyValuePair<string, ICustomIoAgentTranslator> kvp in _dictionary)
                {
                    allTranslators.Add(kvp.Value);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(_dictionary);
            }

            return allTranslators;
        }
    }
}
