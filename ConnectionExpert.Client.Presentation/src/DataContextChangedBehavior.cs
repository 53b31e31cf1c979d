/*
 * Runs a bindable command each time the attached element's data context changes. The behavior
 * subscribes when it is attached and unsubscribes when it is detaching, so a detached element
 * keeps no handler from it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace ConnectionExpert.Client.Presentation
{
   public class DataContextChangedBehavior : Behavior<FrameworkElement>
   {
      public static readonly DependencyProperty ContextChangedCommandProperty =
      DependencyProperty.Register("ContextChangedCommand", typeof(ICommand), typeof(DataContextChangedBehavior),
         new PropertyMetadata(null));

      public ICommand ContextChangedCommand
      {
         get { return (ICommand)GetValue(ContextChangedCommandProperty); }
         set { SetValue(ContextChangedCommandProperty, value); }
      }


      protected override void OnAttached()
      {
         base.OnAttached();

         AssociatedObject.DataContextChanged += AssociatedObject_DataContextChanged;
      }

      protected override void OnDetaching()
      {
         base.OnDetaching();

         AssociatedObject.DataContextChanged -= AssociatedObject_DataContextChanged;
      }

      void AssociatedObject_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
      {
         // The command gets a null parameter and is skipped when it is unset or CanExecute(null)
         // returns false. The old and new data context values are not passed on.
         if (ContextChangedCommand != null && ContextChangedCommand.CanExecute(null))
         {
            ContextChangedCommand.Execute(null);
         }
      }
   }
}
