/*
 * A spacer row whose Height is set by a caller-supplied delegate rather than computed here. The
 * delegate runs once when it is assigned and again after every settings property change, so the
 * height is reapplied whenever the settings move.
 */
using Connectivity.Presentation;
using System;
using System.ComponentModel;

namespace ConnectionExpert.Client.Components.Chassis
{
    public class EmptyRowViewModel : TriggerRowViewModel
    {
        private double mHeight;
        private Action<EmptyRowViewModel> mHeightUpdater;

        /// <summary>
        /// Height of the cell
        /// </summary>
        public double Height
        {
            get { return mHeight; }
            set
            {
                if (mHeight != value)
                {
                    mHeight = value;
                    OnPropertyChanged("Height");
                }
            }
        }

        /// <summary>
        /// Delegate used to update the height
        /// </summary>
        public Action<EmptyRowViewModel> HeightUpdater
        {
            get
            {
                return mHeightUpdater; 
            }
            set
            {
                mHeightUpdater = value;
                // Because the delegate runs on assignment, the height is applied as soon as it is
                // set; a null delegate is stored and never called.
                mHeightUpdater?.Invoke(this);
            }
        }

        protected override void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnSettingsPropertyChanged(sender, e);
            // Base handling runs first, then the height is reapplied through the stored delegate.
            mHeightUpdater?.Invoke(this);
        }
    }
}
