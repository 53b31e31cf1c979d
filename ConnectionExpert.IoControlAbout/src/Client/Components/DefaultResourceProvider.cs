using ConnectionExpert.Client.Framework;
using System;
using System.Globalization;
using System.IO;
using System.Resources;

namespace ConnectionExpert.Client.Components
{
    /// <summary>This class provides convenient method to access name-values pair from the resources.</summary>
    public sealed class DefaultResourceProvider : IResourceProvider
    {
        #region Fields
        private readonly IResourceContainer mResourceContainer;
        #endregion

        #region Contructors
        /// <summary>Creates an instance of DefaultResourceProvider.</summary>
        public DefaultResourceProvider(IResourceContainer resouceContainer)
        {
            if (resouceContainer == null)
                throw new ArgumentNullException(nameof(resouceContainer));
            mResourceContainer = resouceContainer;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the object resource with the given name from the first resource manager that has it.
        /// </summary>
        /// <param name="name">Name of the value to search for.</param>
        /// <param name="culture">Not used; the current UI culture applies.</param>
        /// <returns>
        /// The object found, or null.
        /// </returns>
        public object GetObject(string name, CultureInfo culture)
        {
            object resObj = null;

            foreach (ResourceManager resMan in mResourceContainer.Resources)
            {
                resObj = resMan.GetObject(name);
                if (resObj != null)
                    break;
            }
            return resObj;
        }

        /// <summary>
        /// Returns the stream resource with the given name from the first resource manager that has it.
        /// </summary>
        /// <param name="name">Name of the resource.</param>
        /// <param name="culture">Not used; the current UI culture applies.</param>
        /// <returns>
        /// The stream found, or null.
        /// </returns> 
        public Stream GetStream(string name, CultureInfo culture)
        {
            Stream resStream = null;

            foreach (ResourceManager resMan in mResourceContainer.Resources)
            {
                resStream = resMan.GetStream(name);
                if (resStream != null)
                    break;
            }
            return resStream;
        }

        /// <summary>
        /// Returns the string resource with the given name from the first resource manager that has it.
        /// </summary>
        /// <param name="name">Name of the resource.</param>
        /// <param name="culture">Not used; the current UI culture applies.</param>
        /// <returns>
        /// The string found, or null.
        /// </returns>
        public string GetString(string name, CultureInfo culture)
        {
            string resString = null;

            foreach (ResourceManager resMan in mResourceContainer.Resources)
            {
                resString = resMan.GetString(name);
                if (resString != null)
                    break;
            }
            return resString;
        }
        #endregion
    }
}
