using System.Windows.Controls;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Provides interface to get views for working with manual entry.
    /// </summary>
    public interface IProvideManualEntryViews
    {
        /// <summary>
        /// Gets add view.
        /// </summary>
        /// <param name="name">The view ID.</param>
        /// <returns>The target view.</returns>
        ContentControl GetManualAddView(string name);

        /// <summary>
        /// Gets edit view.
        /// </summary>
        /// <param name="name">The view ID.</param>
        /// <returns>The target view.</returns>
        ContentControl GetManualEditView(string name);

        /// <summary>
        /// Registers add and edit views.
        /// </summary>
        /// <param name="viewId">The view ID.</param>
        /// <param name="viewAgentId">The view agent ID.</param>
        /// <returns>Itself.</returns>
        IProvideManualEntryViews Register(string viewId, string viewAgentId);

        /// <summary>
        /// Registers add view.
        /// </summary>
        /// <param name="viewAgentId">The view agent ID.</param>
        /// <param name="addView">The add view.</param>
        /// <returns>Itself.</returns>
        IProvideManualEntryViews RegisterAddView(string viewAgentId, SdiAddEditInstrumentView addView);

        /// <summary>
        /// Registers edit view.
        /// </summary>
        /// <param name="viewAgentId">The view agent ID.</param>
        /// <param name="editView">The edit view.</param>
        /// <returns>Itself.</returns>
        IProvideManualEntryViews RegisterEditView(string viewAgentId, SdiAddEditInstrumentView editView);
    }
}
