/*
 * Row holding a segment's header text; it does nothing beyond raising change notification when
 * Label changes.
 */
namespace ConnectionExpert.Client.Components.Chassis
{
    public class SegmentHeaderRowViewModel : TriggerRowViewModel
    {
        private string mLabel;

        #region Properties

        public string Label
        {
            get { return this.mLabel; }
            set
            {
                if (this.mLabel != value)
                {
                    this.mLabel = value;
                    this.OnPropertyChanged("Label");
                }
            }
        }

        #endregion
    }
}
