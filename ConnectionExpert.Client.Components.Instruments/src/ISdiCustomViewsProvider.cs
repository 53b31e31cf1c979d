namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Provides interface for registering and getting views for IO agent.
    /// </summary>
    public interface ISdiCustomViewsProvider
    {
        /// <summary>
        /// Registers custom details view.
        /// </summary>
        /// <param name="name">The name of IO agent, such as IP Socket Discovery.</param>
        /// <param name="detailsView">The details view.</param>
        /// <returns>Itself.</returns>
        ISdiCustomViewsProvider RegisterCustomDetailView(
            string name,
            SdiCustomDetailsView detailsView);

        /// <summary>
        /// Registers manual entry view.
        /// </summary>
        /// <param name="name">The name of IO agent, such as IP Socket Discovery.</param>
        /// <param name="entry">
        /// The entry that implements <see cref="IProvideManualEntryViews"/>.
        /// </param>
        /// <returns>Itself.</returns>
        ISdiCustomViewsProvider RegisterManualEntryViews(
            string name,
            IProvideManualEntryViews entry);

        /// <summary>
        /// Gets details view.
        /// </summary>
        /// <param name="name">The name of IO agent, such as IP Socket Discovery.</param>
        /// <returns>The target view.</returns>
        SdiCustomDetailsView GetDetailView(string name);

        /// <summary>
        /// Gets manual entry view.
        /// </summary>
        /// <param name="name">The name of IO agent, such as IP Socket Discovery.</param>
        /// <returns>The target view.</returns>
        IProvideManualEntryViews GetManualEntryViews(string name);
    }
}
