/*
 * Builds a row of numbered cells for labelling slots, with one cell per given number, kept in
 * input order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ConnectionExpert.Client.Components.Chassis
{
    public class SlotLabelRowViewModel : TriggerRowViewModel
    {
        private readonly ObservableCollection<CellViewModel> mHeaderLabels = new ObservableCollection<CellViewModel>();

        public SlotLabelRowViewModel(IEnumerable<int> numbers)
        {
            foreach (int number in numbers)
            {
                this.mHeaderLabels.Add(new CellViewModel()
                { 
                    Settings = this.Settings,
                    Label = number.ToString()
                });
            }
        }

        #region Properties

        public ObservableCollection<CellViewModel> HeaderLabels
        {
            get { return this.mHeaderLabels; }
        }

        #endregion
    }
}
