/*
 * View model holding the compact-view flag, raising IsCompactView change notification only when
 * the stored value actually changes.
 */
namespace ConnectionExpert.Client.Components.Instruments {
	using Connectivity.Common;
	using Connectivity.Presentation;
	using ConnectionExpert.Client.Framework;
	using ConnectionExpert.Framework;

	public class DefaultCompactViewSettings : ViewModel, ICompactViewSettings {
		private bool mIsCompactView;

		public bool IsCompactView {
			get { return mIsCompactView; }
			set {
				if (mIsCompactView != value) {
					mIsCompactView = value;
					OnPropertyChanged("IsCompactView");
				}
			}
		}
	}
}
