/*
 * Wraps a value of type T with a display string and a selection flag for list binding. Each
 * property raises a change notification only when its stored value changes.
 */
using Connectivity.Presentation;

namespace ConnectionExpert.Client.Presentation
{
   public class SelectableViewModel<T> : ViewModel
   {
      private string mDisplayValue;

      private bool mIsSelected;

      private T mValue;

      public string DisplayValue
      {
         get { return mDisplayValue; }
         set
         {
            if (mDisplayValue != value)
            {
               mDisplayValue = value;
               OnPropertyChanged("DisplayValue");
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

      public T Value
      {
         get { return mValue; }
         set
         {
            // The null check guards the Equals call on the stored value. While the stored value is
            // null, every assignment is stored and raises the notification.
            if (mValue == null || !mValue.Equals(value))
            {
               mValue = value;
               OnPropertyChanged("Value");
            }
         }
      }
   }
}
