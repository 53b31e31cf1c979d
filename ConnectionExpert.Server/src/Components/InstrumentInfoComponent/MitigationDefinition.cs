/*
 * Holds mitigation data whose properties are set only through the constructors: an id and an array
 * of name/value parameters. The adapter matches the first parameter's Value against a device's
 * model number.
 */
namespace  ConnectionExpert.Server.Components.InstrumentInfoComponent
{
    //simple mitigation definition
    public class MitigationDefinition
    {
        public MitigationDefinition(string id, MitigationNameValue[] parameters)
        {
            Id = id;
            Parameters = parameters;
        }

        public string Id { get; private set; }
        public MitigationNameValue[] Parameters { get; private set; }
    }

    public class MitigationNameValue
    {
        public MitigationNameValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }
}
