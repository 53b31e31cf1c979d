namespace ConnectionExpert.Server.Components.SDI
{
    using System.Collections.Generic;

    /// <summary>
    /// SDI custom interface unique to appliance type
    /// </summary>
    public interface ICustomInterface
    {
        /// <summary>
        /// Gets the interface ID
        /// </summary>
        string InterfaceId { get; }

        /// <summary>
        /// Gets and sets raw Properties
        /// </summary>
        Dictionary<string, string> RawProperties { get; set; }

        /// <summary>
        /// Makes a copy of the object
        /// </summary>
        /// <returns> returns clone object</returns>
        ICustomInterface MakeCopy();

        /// <summary>
        /// Determines whether equivalent object with another
        /// </summary>
        /// <param name="customInterface">The other to compare with</param>
        /// <returns>true if equivalent</returns>
        bool IsEquivalent(ICustomInterface customInterface);

        /// <summary>
        /// Checks whether is same state with another
        /// </summary>
        /// <param name="customInterface">The other object to compare</param>
        /// <returns>true if same state</returns>
        bool IsSameState(ICustomInterface customInterface);
    }
}
