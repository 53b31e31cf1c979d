/*
 * Carries a batch of interface view models together with an integer code saying whether they were
 * added, updated or deleted.
 */
using System.Collections.Generic;
using ConnectionExpert.Client.InstrumentShared;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Uses the same codes as InstrumentsOperationEventArgs: AddedOperation 0, UpdatedOperation 1
    /// and DeletedOperation 2. Operation is not checked against them.
    /// </summary>
    public class InterfacesOperationChangedEventArgs
    {
        /// <summary>
        /// The add operation.
        /// </summary>
        public const int AddedOperation = 0;

        /// <summary>
        /// The update operation.
        /// </summary>
        public const int UpdatedOperation = AddedOperation + 1;

        /// <summary>
        /// The delete operation.
        /// </summary>
        public const int DeletedOperation = UpdatedOperation + 1;

        /// <summary>
        /// Gets or sets the interfaces.
        /// </summary>
        /// <value>
        /// The interfaces.
        /// </value>
        public IEnumerable<InterfaceViewModel> Interfaces { get; set; }

        /// <summary>
        /// Gets or sets the operation.
        /// </summary>
        /// <value>
        /// The operation.
        /// </value>
        public int Operation { get; set; }
    }
}
