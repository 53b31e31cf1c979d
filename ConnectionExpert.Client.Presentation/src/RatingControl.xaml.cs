/*
 * Implements a five-star rating whose stars are the ToggleButtons in the control's grid, each
 * tagged with its star number. ActualRating holds the clicked rating and Value the displayed one.
 * Hovering sets Value to the hovered star, and leaving restores it to the last clicked rating.
 * Both properties share one callback that checks the first N buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Resources;

namespace ConnectionExpert.Client.Presentation
{
  public partial class RatingControl : UserControl
  {
    public static readonly DependencyProperty ValueProperty = 
    DependencyProperty.Register(
      "Value",
      typeof(int),
      typeof(RatingControl),
      new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                                    RatingChanged));

    public static readonly DependencyProperty ActualRatingProperty =
      DependencyProperty.Register(
        "ActualRating",
        typeof(int),
        typeof(RatingControl),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
        RatingChanged));

    public int Value
    {
      get
      {
        return (int)this.GetValue(ValueProperty);
      }
      set
      {
        // Setting through this property clamps the value to 0 through _max; for example, 7 is
        // stored as 5 and -1 as 0.
        if (value < 0)
        {
          this.SetValue(ValueProperty, 0);
          return;
        }
        if (value > _max)
        {
          this.SetValue(ValueProperty, _max);
          return;
        }
        this.SetValue(ValueProperty, value);
      }
    }

    public int ActualRating
    {
      get
      {
        return (int)this.GetValue(ActualRatingProperty);
      }
      set
      {
        if (value < 0)
        {
          this.SetValue(ActualRatingProperty, 0);
          return;
        }
        if (value > _max)
        {
          this.SetValue(ActualRatingProperty, _max);
          return;
        }
        this.SetValue(ActualRatingProperty, value);
      }
    }

    static void RatingChanged(
    DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
      RatingControl rc = sender as RatingControl;
      int newRating = (int)e.NewValue;

      // Content is taken to be the grid from the XAML, with its buttons in column order. For a new
      // rating of 3, buttons 0 to 2 are checked and 3 and 4 unchecked.
      UIElementCollection childCollection = ((Grid)rc.Content).Children;
      ToggleButton tb = null;
      for (int i = 0; i < newRating; i++)
      {
        tb = childCollection[i] as ToggleButton;
        if (tb != null)
        {
          tb.IsChecked = true;
        }
      }
      for (int i = newRating; i < childCollection.Count; i++)
      {
        tb = childCollection[i] as ToggleButton;
        if (tb != null)
        {
          tb.IsChecked = false;
        }
      }
    }
    /// <summary>
    /// Keeps the last clicked rating, so a second click on the same star can lower it.
    /// </summary>
    int beforeHovering = 0;
    private void ClickEventHandler(object sender, RoutedEventArgs args)
    {
      int rating = int.Parse((sender as ToggleButton).Tag.ToString());
      // Clicking the star equal to the last clicked rating lowers it by one. For example, clicking
      // star 3 at rating 3 gives 2, and clicking star 1 at rating 1 gives 0.
      if (rating == beforeHovering)
        rating -= 1;
      this.ActualRating = rating;
      beforeHovering = rating;
    }

    int _max = 5;

    public RatingControl()
    {
      this.InitializeComponent();
    }

    private void ToggleButton_MouseEnter(object sender, MouseEventArgs e)
    {
      int rating = int.Parse((sender as ToggleButton).Tag.ToString());
      this.Value = rating;
    }

    private void ToggleButton_MouseLeave(object sender, MouseEventArgs e)
    {
      this.Value = this.ActualRating;
    }
  }
}
