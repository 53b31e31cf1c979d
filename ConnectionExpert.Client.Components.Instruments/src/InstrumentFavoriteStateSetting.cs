/*
 * A settings record that pairs an instrument id with whether the instrument is marked favorite; it
 * has no behavior or validation.
 */
namespace ConnectionExpert.Client.Components.Instruments
{
    public class InstrumentFavoriteStateSetting
    {
        /// <summary>
        /// Gets or sets the instrument id.
        /// </summary>
        /// <value>
        /// The instrument id.
        /// </value>
        public string InstrumentId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is favorite.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is favorite; otherwise, <c>false</c>.
        /// </value>
        public bool IsFavorite { get; set; }
    }
}
