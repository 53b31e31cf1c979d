/*
 * Keeps operation sessions in memory, keyed by Guid, in one thread-safe concurrent dictionary that
 * is created with the instance and exposed through the repository interface as a plain dictionary.
 */
namespace ConnectionExpert.Server.Components
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    using ConnectionExpert.DataContracts;
    using ConnectionExpert.Server.Framework;

    using Connectivity.Common;

    /// <summary>
    /// Default operation session repository
    /// </summary>
    public class DefaultOperationSessionRepository : IOperationSessionRepository
    {        
        /// <summary>
        /// Store all of the operation session.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, OperationSession> mSessions = new ConcurrentDictionary<Guid, OperationSession>();

        /// <inheritdoc/>
        public IDictionary<Guid, OperationSession> Sessions
        {
            get
            {
                // Returns the stored dictionary itself, not a copy, so any add or remove made by a
                // caller changes the held sessions directly.
                return this.mSessions;
            }
        }              
    }
}
