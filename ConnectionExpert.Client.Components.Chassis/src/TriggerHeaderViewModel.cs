/*
 * A row holding a list of label cells; the trigger label column fills it with one cell per trigger
 * line.
 */
using System.Collections.ObjectModel;

namespace ConnectionExpert.Client.Components.Chassis
{
    public class TriggerHeaderViewModel : TriggerRowViewModel
    {
        public ObservableCollection<CellViewModel> HeaderLabels { get { return mHeaderLabels; } }

        private readonly ObservableCollection<CellViewModel> mHeaderLabels = new ObservableCollection<CellViewModel>();
    }
}
