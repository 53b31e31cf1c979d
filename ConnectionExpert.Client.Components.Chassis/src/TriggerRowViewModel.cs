/*
 * Base for every row in a trigger column. It holds the row's place (Index, the Parent column and
 * the DataParent segment data), the message and description text for the row, and its settings. A
 * row asks for a refresh through RequestUpdate, which forwards the trigger line to the parent
 * column. Derived rows react to settings changes and to refreshes by overriding
 * OnSettingsPropertyChanged and Update, which are both empty here.
 */
using System.ComponentModel;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Presentation;

namespace ConnectionExpert.Client.Components.Chassis
{
    public abstract class TriggerRowViewModel : ViewModel
    {
        private string mMessage;
        private string mDescription;
        private bool mHasMessage;
        private TriggerSettings mSettings;

        public TriggerRowViewModel()
        {
            this.mSettings = TriggerSettings.Default;
            // Every row subscribes to the same default settings instance, so a change there
            // reaches OnSettingsPropertyChanged on all rows.
            this.mSettings.PropertyChanged += this.OnSettingsPropertyChanged;
        }

        #region Properties

        public RawChassisTriggerSegmentModel DataParent { get; set; }

        public TriggerColumnViewModel Parent { get; set; }

        public int Index { get; set; }

        public bool HasMessage
        {
            get { return this.mHasMessage; }
            set
            {
                if (this.mHasMessage != value)
                {
                    this.mHasMessage = value;
                    this.OnPropertyChanged("HasMessage");
                }
            }
        }

        public string Message
        {
            get { return this.mMessage; }
            set
            {
                if (this.mMessage != value)
                {
                    this.mMessage = value;
                    // HasMessage is derived here rather than set on its own; null text and empty
                    // text both mean there is no message.
                    this.HasMessage = !string.IsNullOrEmpty(this.mMessage);
                    this.OnPropertyChanged("Message");
                }
            }
        }

        public string Description
        {
            get { return this.mDescription; }
            set
            {
                if (this.mDescription != value)
                {
                    this.mDescription = value;
                    this.OnPropertyChanged("Description");
                }
            }
        }

        public TriggerSettings Settings
        {
            get { return this.mSettings; }
            set
            {
                if (this.mSettings != value)
                {
                    if (this.mSettings != null) this.mSettings.PropertyChanged -= this.OnSettingsPropertyChanged;
                    this.mSettings = value;
                    if (this.mSettings != null) this.mSettings.PropertyChanged += this.OnSettingsPropertyChanged;
                    this.OnPropertyChanged("Settings");
                }
            }
        }
        
        #endregion

        #region Protected

        protected virtual void RequestUpdate(int triggerLine)
        {
            // A row with no parent column has nowhere to send the request, so nothing happens.
            if (this.Parent == null) return;

            this.Parent.RequestUpdate(triggerLine);
        }

        protected virtual void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
        #endregion

        #region Public
        /// <summary>
        /// Updates the appropriate row's message and description properties
        /// </summary>
        public virtual void Update()
        {
        }

        #endregion

    }
}
