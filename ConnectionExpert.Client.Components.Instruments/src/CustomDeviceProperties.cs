/*
 * Stores a plug-in's device settings in the instrument's property dictionary under keys prefixed
 * with "SDI.". When a parent view model is supplied, a write marks it modified and raises a change
 * notification, and notification text is forwarded to it.
 */
using ConnectionExpert.Framework;
using Keysight.ConnectionExpert.Public;
namespace ConnectionExpert.Client.Components.Instruments
{
    public class CustomDeviceProperties : ICustomDeviceProperties
    {
        /// <summary>
        /// The view model may be null, as the single-argument constructor passes; every dialog
        /// update below is then skipped and only the dictionary changes.
        /// </summary>
        public CustomDeviceProperties(IMetaDictionary properties, SdiAddEditInstrumentViewModel parentViewModel)
        {
            mProperties = properties;
            _parentViewModel = parentViewModel;
        }

        public CustomDeviceProperties(IMetaDictionary properties) : this(properties, null)
        { }

        public string GetCustomProperty(string name)
        {
            return mProperties.GetString(CustomKey(name));
        }

        public void SetCustomProperty(string name, string value, bool makeDirty = true)
        {
            string key = CustomKey(name);
            // A key not already present is left alone: no entry is added and nothing is marked
            // modified.
            if (mProperties.ContainsKey(key))
            {
                string valueAsCSharpString = null;
                if (value != null)
                {
                    valueAsCSharpString = string.Copy(value);
                }
                mProperties[key] = valueAsCSharpString;

                // Passing makeDirty as false updates the value without flagging the dialog or
                // raising a change.
                if (makeDirty && _parentViewModel != null)
                {
                    _parentViewModel.IsDirty = true;
                    _parentViewModel.FireOnPropertyChanged(string.Empty);
                }
            }
        }
        public string NotificationText
        {
            get => _notificationText;
            set
            {
                // Null and empty both become an empty string, so the dialog never receives null.
                if (string.IsNullOrEmpty(value))
                {
                    _notificationText = string.Empty;
                }
                else
                {
                    _notificationText = value;
                }
                if (_parentViewModel != null)
                    _parentViewModel.NotificationText = _notificationText;
            }
        }
        /// <summary>
        /// For example, name "Baud" becomes key "SDI.Baud".
        /// </summary>
        private string CustomKey(string key) => string.Format("SDI.{0}", key);

        private void OnUpdateProperty(string name)
        {
            if (_parentViewModel != null)
            {
                _parentViewModel.FireOnPropertyChanged(name);
            }
        }

        private IMetaDictionary mProperties;
        private SdiAddEditInstrumentViewModel _parentViewModel;
        private string _notificationText = string.Empty;
    }
}
