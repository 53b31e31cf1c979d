/*
 * Attached properties that run a command on a window's Loaded, Closed, Activated and Deactivated
 * events (WindowVisualizerExtensions.Bind binds them to a WindowViewModel's commands).
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ConnectionExpert.Client.Presentation
{
    public static class WindowLifetimeEvents
    {
        /// <summary>
        /// Each field registers its attached property with a hook that subscribes one Window event;
        /// the handler captures the property, not a command, so it runs whatever command is set
        /// when the event fires.
        /// </summary>
        public static readonly DependencyProperty LoadedProperty = Register("Loaded", (w, c) => w.Loaded += (s, e) => Run(w, c));
        public static readonly DependencyProperty CloseProperty = Register("Close", (w, c) => w.Closed += (s, e) => Run(w, c));
        public static readonly DependencyProperty ActivatedProperty = Register("Activated", (w, c) => w.Activated += (s, e) => Run(w, c));
        public static readonly DependencyProperty DeactivatedProperty = Register("Deactivated", (w, c) => w.Deactivated += (s, e) => Run(w, c));

        public static ICommand GetLoaded(DependencyObject obj) { return (ICommand)obj.GetValue(LoadedProperty); }
        public static void SetLoaded(DependencyObject obj, ICommand value) { obj.SetValue(LoadedProperty, value); }
        public static ICommand GetClose(DependencyObject obj) { return (ICommand)obj.GetValue(CloseProperty); }
        public static void SetClose(DependencyObject obj, ICommand value) { obj.SetValue(CloseProperty, value); }
        public static ICommand GetActivated(DependencyObject obj) { return (ICommand)obj.GetValue(ActivatedProperty); }
        public static void SetActivated(DependencyObject obj, ICommand value) { obj.SetValue(ActivatedProperty, value); }
        public static ICommand GetDeactivated(DependencyObject obj) { return (ICommand)obj.GetValue(DeactivatedProperty); }
        public static void SetDeactivated(DependencyObject obj, ICommand value) { obj.SetValue(DeactivatedProperty, value); }

        private static DependencyProperty Register(string name, Action<Window, DependencyProperty> hook)
        {
            // Declared before the call so the change callback can capture it; the callback only
            // runs on a later SetValue, by which time the variable holds the registered property.
            DependencyProperty property = null;
            property = DependencyProperty.RegisterAttached(name, typeof(ICommand), typeof(WindowLifetimeEvents),
                new PropertyMetadata(null, (d, e) =>
                {
                    // The event is hooked once, when a command is first set; it runs the current command.
                    if (d is Window window && e.OldValue == null && e.NewValue != null)
                    {
                        // Only a Window gets the hook; on any other object the value is stored and
                        // never acted on.
                        hook(window, property);
                    }
                }));
            return property;
        }

        private static void Run(Window window, DependencyProperty property)
        {
            // Read at event time, so a replaced command takes effect without hooking again, and a
            // cleared (null) property makes the handler do nothing.
            var command = (ICommand)window.GetValue(property);
            // Both calls pass a null parameter; a command that reports it cannot execute is
            // skipped silently.
            if (command != null && command.CanExecute(null))
            {
                command.Execute(null);
            }
        }
    }
}
