/*
 * Builds the column of trigger line names for a chassis. The constructor adds rows in a fixed
 * order: a bus-header spacer, the slots caption, a model-name spacer, then one header row with a
 * cell per trigger line. This matches the header, slot and model-name rows that ToViewModel gives
 * each segment column. Each label joins a prefix chosen by chassis type with the line number.
 */
using System.Text;

namespace ConnectionExpert.Client.Components.Chassis
{
    public class TriggerLabelColumnViewModel : TriggerColumnViewModel
    {
        const string PxiPrefix = "PXI_TRIG";
        const string AxiPrefix = "TRIG";

        public TriggerLabelColumnViewModel(int triggerCount, int chassisType)
        {            
            this.Name = "TriggerLabels";

            var minWidths = new EmptyRowViewModel()
            {
                HeightUpdater = vm => vm.Height = TriggerSettings.Default.BusHeaderHeight
            };
            Add(minWidths);

            var header = new SlotHeaderLabelRowViewModel() { Label = "Slots" };
            Add(header);

            var labels = new EmptyRowViewModel()
            {
                HeightUpdater = vm => vm.Height = TriggerSettings.Default.ModelNameRowHeight
            };
            Add(labels);

            var label = new TriggerHeaderViewModel();

            var prefix = string.Empty;
            // Type 3 takes AxiPrefix, while 1, 2 and any other value take PxiPrefix; with
            // triggerCount 3 and type 1, the labels run PXI_TRIG0 to PXI_TRIG2.
            switch (chassisType)
            {
                case 1:
                case 2:
                default:
                    prefix = PxiPrefix;
                    break;
                case 3:
                    prefix = AxiPrefix;
                    break;
            }

            for (int i = 0; i < triggerCount; i++)
            {
                var headerLabel = new CellViewModel()
                {
                    Settings = this.Settings,
                    Label = $"{prefix}{i}",
                    Description = string.Format(SR.GetString("TooltipTriggerHeaderMessage"), $"{prefix}{i}")
                };

                label.HeaderLabels.Add(headerLabel);
            }
            Add(label);
        }
    }
}
