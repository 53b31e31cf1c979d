/*
 * A header row carrying a text Label that notifies only when the text differs; ToRouteViewModel
 * uses it for the routes caption.
 */
using Connectivity.Presentation;
using ConnectionExpert.DataContracts;

namespace ConnectionExpert.Client.Components.Chassis
{
    public class RouteHeaderRowViewModel : TriggerRowViewModel
    {
        private string mLabel;

        /// <summary>
        /// Lable of the cell
        /// </summary>
        public string Label
        {
            get { return mLabel; }
            set
            {
                if (mLabel != value)
                {
                    mLabel = value;
                    OnPropertyChanged("Label");
                }
            }
        }
    }
}
