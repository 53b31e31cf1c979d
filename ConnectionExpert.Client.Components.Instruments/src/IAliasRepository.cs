using System.Collections.Generic;
using ConnectionExpert.DataContracts;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Repository for storing alias.
    /// </summary>
    public interface IAliasRepository
    {
        /// <summary>
        /// Registers the specified aliases.
        /// </summary>
        /// <param name="aliases">The aliases.</param>
        /// <returns>Itself.</returns>
        IAliasRepository Register(params RawAliasModel[] aliases);

        /// <summary>
        /// Removes the specified aliases.
        /// </summary>
        /// <param name="aliases">The aliases.</param>
        /// <returns>Itself.</returns>
        IAliasRepository Remove(params RawAliasModel[] aliases);

        /// <summary>
        /// Clears all aliases.
        /// </summary>
        /// <returns>Itself.</returns>
        IAliasRepository Clear();

        /// <summary>
        /// Gets all aliases.
        /// </summary>
        /// <returns>The aliases.</returns>
        IEnumerable<RawAliasModel> GetAllAliases();
        
        /// <summary>
        /// Gets matched aliase.
        /// </summary>
        /// <param name="visaAddress">The VISA address for searching.</param>
        /// <returns></returns>
        IEnumerable<RawAliasModel> GetAliases(string visaAddress);

        /// <summary>
        /// Gets alias by the specified aliasname.
        /// </summary>
        /// <param name="aliasName">The alias name for searching.</param>
        /// <param name="alias">The matched info with the specified aliasname.</param>
        /// <returns><c>true</c> if there is matched info.</returns>
        bool TryGet(string aliasName, out RawAliasModel alias);
    }
}
