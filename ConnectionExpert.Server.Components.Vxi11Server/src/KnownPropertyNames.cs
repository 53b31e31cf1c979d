using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.Vxi11Server
{
    #region Types
    /// <summary>
    /// Contains property names used by the module that are not exposed
    /// as ComponentPropertyDefinitions.
    /// </summary>
    internal class KnownPropertyNames
    {
        // Keep this file alphabetical.
    }
    #endregion
}
