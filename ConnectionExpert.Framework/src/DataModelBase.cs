using System;
using System.Collections.Generic;
using System.Reflection;

namespace ConnectionExpert.Framework
{
    /// <summary>
    /// Property bag stores attribute of object in key/value pair. The key is the name of attribute.
    /// The property bag is good for property and is not good for field because field value changes 
    /// frequently and then cause frequent serialization.
    /// The sub-class only designate attribute which need to bind.
    /// </summary>
    public abstract class DataModelBase
    {
        protected DataModelBase()
        { }

        public IDictionary<string, object> Properties
        {
            get { return mProperties; }
        }

        public T GetProperty<T>(string name)
        {
            object value;
            if (!Properties.TryGetValue(name, out value))
                return default(T);
            T x = (T)value;
            if (x == null && typeof(string).GetTypeInfo().IsAssignableFrom(typeof(T).GetTypeInfo()))
                return (T)(object)"";
            return x;
        }
        public void SetProperty(string name, object value)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            mProperties[name] = value;
        }

        public bool HasProperty(string name)
        {
            return mProperties.ContainsKey(name);
        }

        /// <summary>
        /// Get a string value.
        /// </summary>
        protected string GetString(string name)
        {
            string s = GetProperty<string>(name);
            if (s == null)
                return string.Empty;
            return s;
        }

        private readonly IDictionary<string, object> mProperties = new Dictionary<string, object>();
    }
}
