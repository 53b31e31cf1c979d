// What DorbelioSetupClient uses of the shared store; SQLitePersistedDataAccess implements it.
using System;
using System.Collections.Generic;

namespace Dorbelio.ConnectionExpert.Shared.DataStore
{
    public interface IPersistedDataAccess : IDisposable
    {
        /// <summary>
        /// SQLitePersistedDataAccess returns a static lock shared by all its instances, so callers
        /// can serialise work across them.
        /// </summary>
        object WriteSyncObject { get; }

        void BeginTransaction();

        void CommitTransaction();

        void RollbackTransaction();

        List<DataAccessElement> GetConfigElements();

        /// <summary>
        /// The SQLite implementation deletes from ConfigData and, when nothing matched there, from
        /// InstrAliasInfo.
        /// </summary>
        void DeleteConfigElement(DataAccessElement dataAccessElement);

        List<NameValueElement> GetInstrumentFavorites();

        void DeleteInstrumentFavorite(NameValueElement nameValueElement);
    }
}
