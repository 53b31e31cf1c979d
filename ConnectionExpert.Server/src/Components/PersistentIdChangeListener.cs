namespace ConnectionExpert.Server.Components
{
    using ConnectionExpert.Server.Framework;
    using System;

    /// <summary>
    /// The Persistent id.
    /// </summary>
    public class PersistentIdChangeListener : IModelElementChangeListener
    {
        /// <summary>
        /// The service provider.
        /// </summary>
        private readonly IServiceProvider mServiceProvider;

        /// <summary>
        /// The instrument repository.
        /// </summary>
        private readonly IInstrumentRepository mInstrumentRepository;

        /// <summary>
        /// Initializes a new instance of the <see cref="PersistentIdChangeListener"/> class.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="repository">The repository.</param>
        public PersistentIdChangeListener(IServiceProvider container, IInstrumentRepository repository)
        {
            this.mServiceProvider = container;
            this.mInstrumentRepository = repository;
        }

        /// <summary>
        /// Attempts to process the specified element change.
        /// </summary>
        /// <param name="element">The element.</param>
        public void TryProcess(ModelElement element)
        {
            if (element == null)
            {
                return;
            }

            // If we don't find any equivalent, we don't synchronize, so we don't care about findById.
            ModelElement persistentElement = mInstrumentRepository.FindEquivalent(element);
            if (persistentElement != null)
            {
                element.PersistentIdOriginal = element.PersistentId;
                element.PersistentId = persistentElement.PersistentId;
            }
        }
    }
}
