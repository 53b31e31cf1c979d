/*
 * Connects a WPF window to a WindowViewModel in one call. After null checks, the view model
 * becomes the window's DataContext and the startup location is copied once. Geometry and state are
 * then bound directly to the view model instance. Four lifetime attached properties are bound by
 * path to command properties found on the DataContext.
 */
namespace ConnectionExpert.Client.Presentation
{
    using System;
    using System.Windows;
    using System.Windows.Data;

    public static class WindowVisualizerExtensions
    {
        public static void Bind(this Window window, WindowViewModel viewModel)
        {
            if (window == null)
            {
                throw new ArgumentNullException(nameof(window));
            }

            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            // The four lifetime bindings at the end have no Source, so they resolve against this
            // DataContext; the other bindings carry the view model as an explicit Source.
            window.DataContext = viewModel;
            // Copied rather than bound, so later changes to StartupLocation do not reach this
            // window.
            window.WindowStartupLocation = viewModel.StartupLocation;
            window.SetBinding(FrameworkElement.WidthProperty, CreateTwoWayBinding(nameof(WindowViewModel.Width), viewModel));
            window.SetBinding(FrameworkElement.HeightProperty, CreateTwoWayBinding(nameof(WindowViewModel.Height), viewModel));
            window.SetBinding(Window.LeftProperty, CreateTwoWayBinding(nameof(WindowViewModel.Left), viewModel));
            window.SetBinding(Window.TopProperty, CreateTwoWayBinding(nameof(WindowViewModel.Top), viewModel));
            window.SetBinding(FrameworkElement.MinWidthProperty, CreateTwoWayBinding(nameof(WindowViewModel.MinWidth), viewModel));
            window.SetBinding(FrameworkElement.MinHeightProperty, CreateOneWayBinding(nameof(WindowViewModel.MinHeight), viewModel));
            window.SetBinding(Window.WindowStateProperty, CreateOneWayBinding(nameof(WindowViewModel.WindowState), viewModel));
            window.SetBinding(WindowLifetimeEvents.LoadedProperty, new Binding("LoadedCommand"));
            window.SetBinding(WindowLifetimeEvents.CloseProperty, new Binding("CloseCommand"));
            window.SetBinding(WindowLifetimeEvents.ActivatedProperty, new Binding("ActivatedCommand"));
            window.SetBinding(WindowLifetimeEvents.DeactivatedProperty, new Binding("DeactivatedCommand"));
        }

        private static Binding CreateTwoWayBinding(string path, object source)
        {
            return new Binding(path) { Source = source, Mode = BindingMode.TwoWay };
        }

        private static Binding CreateOneWayBinding(string path, object source)
        {
            // Mode is left unset, so the binding takes the target property's default mode.
            return new Binding(path) { Source = source };
        }
    }
}
