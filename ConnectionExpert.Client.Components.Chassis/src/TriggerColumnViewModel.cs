using ConnectionExpert.DataContracts;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Connectivity.Presentation;

namespace ConnectionExpert.Client.Components.Chassis
{
    /// <summary>
    /// The UI representation of a routing column. This is the base class 
    /// that is extended upon for the individaul column types
    /// </summary>
    public abstract class TriggerColumnViewModel : ViewModel
    {
        #region Constructors

        /// <summary>
        /// Create a trigger column view model
        /// </summary>
        public TriggerColumnViewModel()
        {
            mSettings = TriggerSettings.Default;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The enclosing rows
        /// </summary>
        public ObservableCollection<TriggerRowViewModel> Rows
        {
            get
            {
                return mRows;
            }
        }
        /// <summary>
        /// The owning trigger manager
        /// </summary>
        public IChassisTriggerManager Parent { get; set; }
        /// <summary>
        /// Name of the column
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Index of the column
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// The trigger settings
        /// </summary>
        public TriggerSettings Settings
        {
            get
            {
                return mSettings;
            }
            set
            {
                if (mSettings != value)
                {
                    mSettings = value;
                    OnPropertyChanged("Settings");
                }
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Add the row to the container
        /// </summary>
        /// <param name="row"></param>
        public void Add(TriggerRowViewModel row)
        {
            if (row == null)
            {
                return;
            }

            row.Parent = this;
            mRows.Add(row);
        }

        /// <summary>
        /// Update the specified row index
        /// </summary>
        /// <param name="rowIndex"></param>
        public void UpdateRow(int rowIndex)
        {
            var row = Rows.FirstOrDefault(x => x.Index == rowIndex);
            if (row == null)
            {
                return;
            }

            row.Update();
        }

        /// <summary>
        /// Request an update for the specified row
        /// </summary>
        /// <param name="triggerLine"></param>
        public void RequestUpdate(int triggerLine)
        {
            if (Parent == null)
            {
                return;
            }

            Parent.UpdateTriggerLine(triggerLine);
        }

        #endregion Methods

        #region Private Data Members

        /// <summary>
        /// Cell view model dataset
        /// </summary>
        private readonly ObservableCollection<TriggerRowViewModel> mRows = new ObservableCollection<TriggerRowViewModel>();
        private TriggerSettings mSettings;

        #endregion Private Data Members
    }
}
