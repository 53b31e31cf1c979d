/*
 * A view model that calls NotifyChangeHandler when the user changes it (its owner then re-checks
 * whether the dialog can be accepted).
 */
namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using Connectivity.Presentation;

    public abstract class NotifyChangeViewModel : ViewModel
    {
        public virtual Action NotifyChangeHandler { get; set; }

        protected void OnNotifyChanged()
        {
            NotifyChangeHandler?.Invoke();
        }

        /// <summary>Every change of the view model is told to its owner.</summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            OnNotifyChanged();
        }
    }
}
