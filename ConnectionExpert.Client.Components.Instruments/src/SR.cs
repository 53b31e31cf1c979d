namespace ConnectionExpert.Client.Components.Instruments
{
    using System.Resources;

    using Instruments.Properties;
    using System;

    /// <summary>
    /// Manages access to string resources for Instrument components.
    /// </summary>
    internal partial class SR
    {
        private static ResourceManager mResourceManager = Resources.ResourceManager;

        /// <summary>
        /// Gets the value of a string in the language-specific resource file.
        /// </summary>
        /// <param name="key">The resource to retrieve</param>
        /// <returns>The string for the key; throws for a null or empty key.</returns>
        public static string GetString(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException(nameof(key));
            }

            return mResourceManager.GetString(key);
        }
    }
}
