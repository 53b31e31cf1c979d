/*
 * A row holding one placeholder cell per slot for model names: the constructor fills ModelNames
 * with count cells that share the row's Settings, and adds none when count is zero or negative.
 */
using System.Collections.ObjectModel;

namespace ConnectionExpert.Client.Components.Chassis
{
    public class ModelNameRowViewModel : TriggerRowViewModel
    {
        public ModelNameRowViewModel(int count)
        {
            for (int i = 0; i < count; i++)
            {
                mModelNames.Add(new CellViewModel() { Settings = Settings });
            }
        }

        public ObservableCollection<CellViewModel> ModelNames { get { return mModelNames; } }

        /// <summary>
        /// Model name row data set
        /// </summary>
        private readonly ObservableCollection<CellViewModel> mModelNames = new ObservableCollection<CellViewModel>();
    }
}
