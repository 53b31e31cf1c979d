/*
 * Tracks whether the wrapped InstrumentEditViewModel has changed: any of its property changes
 * other than IsDirty marks this option dirty. ResetStatus clears the flag and stops listening
 * until that view model raises Loaded, when listening resumes, so changes made between the reset
 * and the next Loaded are not counted as edits.
 */
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using System.Runtime.CompilerServices;

namespace ConnectionExpert.Client.Components.Instruments
{
	public class AutoDiscoveryOptionViewModel : Connectivity.Presentation.ViewModel, IStatusReseter
	{
		private bool mIsSelected;
		private bool mIsDirty;
		private string mHeader = string.Empty;

		public AutoDiscoveryOptionViewModel(InstrumentEditViewModel intfc)
		{
			Intfc = intfc;
		
			this.Header = intfc.GetAutoDiscoveryOptionHeader();
			this.Intfc.PropertyChanged += Intfc_PropertyChanged;
		}

		private void Intfc_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// The wrapped view model's own IsDirty notifications are ignored, so clearing its flag
			// does not mark this option dirty.
			if (e.PropertyName != "IsDirty")
			{
				this.IsDirty = true;
			}
		}

		public InstrumentEditViewModel Intfc { get; set; }

		public string Header
		{
			get { return mHeader; }
			set
			{
				if (mHeader != value)
				{
					mHeader = value;
					OnPropertyChanged("Header");
				}
			}
		}

		public bool IsSelected
		{
			get { return mIsSelected; }
			set
			{
				if (mIsSelected != value)
				{
					mIsSelected = value;
					OnPropertyChanged("IsSelected");
				}
			}
		}

		public bool IsDirty
		{
			get { return mIsDirty; }
			set
			{
				if (mIsDirty != value)
				{
					mIsDirty = value;
					OnPropertyChanged("IsDirty");
				}
			}
		}

		public void ResetStatus()
		{
			Intfc.Loaded += Intfc_Loaded;
			if (null != Intfc)
			{
				Intfc.PropertyChanged -= Intfc_PropertyChanged;
			}
			IsDirty = false;
		}

		private void Intfc_Loaded(object sender, System.EventArgs e)
		{
			Intfc.PropertyChanged += Intfc_PropertyChanged;
			// Detaching here makes the handler fire once; each ResetStatus call arms it again.
			Intfc.Loaded -= Intfc_Loaded;
		}
	}
}
