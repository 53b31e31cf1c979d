/*
 * Declares the contracts for updating an instrument's client data packages and for a Guid-keyed
 * repository of operation sessions. It also adds extensions that register a session under its id
 * and look a session up by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>Updates the data packages of an instrument the clients see.</summary>
    public interface IInstrumentDataPackageUpdater
    {
        void Update(RawInstrumentModel instrument);
    }

    /// <summary>Operation sessions that clients poll.</summary>
    public interface IOperationSessionRepository
    {
        IDictionary<Guid, OperationSession> Sessions { get; }
    }

    public static class OperationSessionRepositoryExtensions
    {
        public static void Register(this IOperationSessionRepository repository, OperationSession session)
        {
            // An empty id is replaced with a fresh one before storing; a session whose id is
            // already present replaces the stored entry through the indexer.
            if (session.Id == Guid.Empty)
            {
                session.Id = Guid.NewGuid(); // ConnectionExpert.Server registers new sessions without an id
            }

            repository.Sessions[session.Id] = session;
        }

        public static OperationSession GetSession(this IOperationSessionRepository repository, Guid id)
        {
            OperationSession session;
            // Returns null instead of throwing when no session has that id.
            return repository.Sessions.TryGetValue(id, out session) ? session : null;
        }
    }
}
