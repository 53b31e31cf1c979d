/*
 * Keeps a registry of translators keyed by the full name of the interface each one translates
 * from. A UI agent type is resolved by searching the interfaces it implements for either of two
 * known factory interfaces, then looking that interface's name up in the registry. Registration
 * and lookup lock the same dictionary, so they can be called from different threads.
 */
using Dorbelio.ConnectionExpert.CustomUiAgentTranslation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class CustomUiAgentTranslatorService : ICustomUiAgentTranslatorService
    {
        /// <summary>
        /// Keyed by OriginType.FullName exactly as reflection returns it; registering another
        /// translator with the same origin replaces the earlier one.
        /// </summary>
        private IDictionary<string, ICustomUiAgentTranslator> _dictionary = new Dictionary<string, ICustomUiAgentTranslator>();
        const string KT_CUSTOM_AGENT = "Keysight.ConnectionExpert.Public.ICustomUiViewFactory";
        const string AG_CUSTOM_AGENT = "Agilent.ACE2.Public.ICustomUiViewFactory";

        public void SetTranslator(ICustomUiAgentTranslator translator)
        {

            lock (_dictionary)
            {
                var baseType = translator.OriginType;
                if (translator != null && baseType != null)
                {
                    _dictionary[baseType.FullName] = translator;
                }
            }
        }

        public bool TryGetTranslator(Type uiAgentType, out ICustomUiAgentTranslator translator)
        {
            bool found = false;
            translator = null;

            Func<Type, object, bool> predicate = (t, obj) =>
            {
                // Matches either constant without regard to case; the criteria string passed to
                // FindInterfaces below is not read by this predicate.
                return t.FullName.ToLower() == KT_CUSTOM_AGENT.ToLower() || t.FullName.ToLower() == AG_CUSTOM_AGENT.ToLower();
            };

            // Takes the first matching interface. If the type implements neither, baseType is null
            // and the method returns false with a null translator.
            var baseType = uiAgentType.FindInterfaces(new TypeFilter(predicate), "ICustomUiViewFactory").FirstOrDefault();

            if (baseType != null)
            {
                lock (_dictionary)
                {
                    // The registry lookup uses the interface's FullName as reflection gives it, so
                    // it is case-sensitive even though the interface search above is not.
                    if (uiAgentType != null && _dictionary.ContainsKey(baseType.FullName))
                    {
                        translator = _dictionary[baseType.FullName];
                        found = true;
                    }
                }
            }
            return found;
        }
    }

}
