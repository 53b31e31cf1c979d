using Keysight.Ccl.Wsl.UI.Managers;
using Keysight.Ccl.Wsl.UI.Resources.Skins;
using System.Windows;
using System.Windows.Controls;

namespace Dorbelio.GartaLin.Connectivity
{
    /// <summary>
    /// Interaction logic for ShellSkin.xaml
    /// </summary>
    public partial class ShellSkin : Skin
    {
        public ShellSkin() : base("Ace", SkinCategories.Framework)
        {
        }
    }

    public class WindowBehaviors
    {
        public static readonly DependencyProperty SubmitButtonProperty =
            DependencyProperty.RegisterAttached("SubmitButton", typeof(Button), typeof(WindowBehaviors), new PropertyMetadata(null, OnSubmitButtonChanged));


        public static Button GetSubmitButton(DependencyObject obj)
        {
            return (Button)obj.GetValue(SubmitButtonProperty);
        }

        public static void SetSubmitButton(DependencyObject obj, Button value)
        {
            obj.SetValue(SubmitButtonProperty, value);
        }

        private static void OnSubmitButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Window window = d as Window;
            if (e.NewValue != null && e.NewValue is Button)
            {
                (e.NewValue as Button).Click += (s, arg) => { window.Close(); };
            }
        }

        #region CancelButton Attached Property
        /// <summary>
        /// Cancel Button Attached Property for Window.
        /// </summary>
        public static readonly DependencyProperty CancelButtonProperty =
            DependencyProperty.RegisterAttached("CancelButton", typeof(Button), typeof(WindowBehaviors), new PropertyMetadata(null, OnCancelButtonChanged));

        /// <summary>
        /// Gets Cancel Button to close window.
        /// </summary>
        /// <param name="obj">Dependency Object on which attached property is set.</param>
        /// <returns>Value of the attached Property of Window.</returns>
        public static Button GetCancelButton(DependencyObject obj)
        {
            return (Button)obj.GetValue(CancelButtonProperty);
        }

        /// <summary>
        /// Sets Cancel Button to close window.
        /// </summary>
        /// <param name="obj">Dependency Object on which attached property is set.</param>
        /// <param name="value">Value of the attached Property to be set</param>
        public static void SetCancelButton(DependencyObject obj, Button value)
        {
            obj.SetValue(CancelButtonProperty, value);
        }

        /// <summary>
        /// Property Changed Event Subscriber for CancelButton attached property
        /// </summary>
        /// <param name="d">Dependency Object on which attached property is set.</param>
        /// <param name="e">Attribute values.</param>
        private static void OnCancelButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Window window = d as Window;
            if (e.NewValue != null && e.NewValue is Button)
            {
                (e.NewValue as Button).Click += (s, arg) => { window.Close(); };
            }
        }
        #endregion

        #region ShowAppIcon Attached Property
        /// <summary>
        /// ShowAppIcon Attached Property for Window.
        /// </summary>
        public static readonly DependencyProperty ShowAppIconProperty =
            DependencyProperty.RegisterAttached("ShowAppIcon", typeof(bool), typeof(WindowBehaviors), new PropertyMetadata(false, OnShowAppIconChanged));

        /// <summary>
        /// Gets ShowAppIcon flag for window.
        /// </summary>
        /// <param name="obj">Dependency Object on which attached property is set.</param>
        /// <returns>Value of the attached Property of Window.</returns>
        public static bool GetShowAppIcon(DependencyObject obj)
        {
            return (bool)obj.GetValue(ShowAppIconProperty);
        }

        /// <summary>
        /// Sets ShowAppIcon Flag for window.
        /// </summary>
        /// <param name="obj">Dependency Object on which attached property is set.</param>
        /// <param name="value">Value of the attached Property to be set</param>
        public static void SetShowAppIcon(DependencyObject obj, bool value)
        {
            obj.SetValue(ShowAppIconProperty, value);
        }

        /// <summary>
        /// Property Changed Event Subscriber for ShowAppIcon attached property
        /// </summary>
        /// <param name="d">Dependency Object on which attached property is set.</param>
        /// <param name="e">Attribute values.</param>
        private static void OnShowAppIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            bool newValue = (bool)e.NewValue;
            if (newValue)
            {
                var window = d as Window;
                if (window != null)
                {
                    (d as Window).Icon = Application.Current.MainWindow.Icon;
                }
            }
        }
        #endregion
    }
}
