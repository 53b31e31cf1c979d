/*
 * Carries a batch of raw instruments together with an integer code saying whether they were added,
 * updated or deleted.
 */
namespace ConnectionExpert.Client.Components.Instruments
{
    using System.Collections.Generic;
    using ConnectionExpert.DataContracts;

    /// <summary>
    /// The codes work out to AddedOperation 0, UpdatedOperation 1 and DeletedOperation 2. Operation
    /// is a plain int, so nothing restricts it to these values.
    /// </summary>
    public class InstrumentsOperationEventArgs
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
        /// Gets or sets the instruments.
        /// </summary>
        /// <value>
        /// The instruments.
        /// </value>
        public IEnumerable<RawInstrumentModel> Instruments { get; set; }

        /// <summary>
        /// Gets or sets the operation.
        /// </summary>
        /// <value>
        /// The operation.
        /// </value>
        public int Operation { get; set; }
    }
}
