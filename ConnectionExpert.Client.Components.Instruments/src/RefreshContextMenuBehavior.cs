/*
 * Refreshes an element's context menu just before it opens. When the behavior's DataContext
 * property holds an InstrumentViewModel, the opening handler has InstrumentViewModelExtensions
 * rebuild its MenuCommands. It then writes each command's text, enabled and visible state, tag and
 * command name to a debug logger. Finally it asks the command of every top-level MenuItem to raise
 * CanExecuteChanged, so the items' enabled state follows the rebuilt commands.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interactivity;
using Connectivity.Common;
using Connectivity.Presentation;
using ConnectionExpert.Client.Framework;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Defines RefreshContextMenu functionality.
    /// </summary>
    public class RefreshContextMenuBehavior : Behavior<FrameworkElement>
    {
        /// <summary>
        /// Defines the DataContext dependency property.
        /// </summary>
        public static readonly DependencyProperty DataContextProperty =
            DependencyProperty.Register("DataContext", typeof(ViewModel), typeof(RefreshContextMenuBehavior),
                new PropertyMetadata(null));
        #region Public Property

        /// <summary>
        /// Gets Or Sets DataContext.
        /// </summary>
        public ViewModel DataContext
        {
            get { return (ViewModel)GetValue(DataContextProperty); }
            set { SetValue(DataContextProperty, value); }
        }

        #endregion Public Property

        #region Protected Functions

        protected override void OnAttached()
        {
            base.OnAttached();
            // ContextMenuOpening is raised before the menu is displayed, which is the last point
            // at which its items and their enabled state can be changed.
            AssociatedObject.ContextMenuOpening += AssociatedObject_ContextMenuOpening;
            AssociatedObject.ContextMenuClosing += AssociatedObject_ContextMenuClosing;
            AssociatedObject.DataContextChanged += AssociatedObject_DataContextChanged;
        }

        private void AssociatedObject_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void AssociatedObject_ContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
            //context menu closing.
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.ContextMenuOpening -= AssociatedObject_ContextMenuOpening;
            AssociatedObject.ContextMenuClosing -= AssociatedObject_ContextMenuClosing;
            AssociatedObject.DataContextChanged -= AssociatedObject_DataContextChanged;
        }

        /// <summary>
        /// ContextMenu opening event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void AssociatedObject_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // This reads the behavior's own DataContext property, not
            // AssociatedObject.DataContext.
            var dataContext = DataContext as InstrumentViewModel;
            if (dataContext != null)
            {
                var log = ServiceLocator.Current.GetService<ILoggerFactory>().CreateLogger("Behaviror");
                // The rebuild runs before logging so that the dump below lists the freshly rebuilt
                // commands.
                InstrumentViewModelExtensions.UpdateMenuCommands(dataContext);
                // A row of 60 '=' characters separates one opening's dump from the next in the
                // log.
                log.LogDebug(new string('=', 60));
                dataContext.MenuCommands.ForEach(x =>
                {
                    log.LogDebug(string.Format("{0} IsEnabled: {1}, IsVisible:{2}, Tag:{3}, Command: {4}", x.Text,
                        x.IsEnabled, x.IsVisible, x.Tag, x.CommandName));
                });
            }

            // This runs whether or not the view model step ran; only direct items that are
            // MenuItems with a command are refreshed, so separators and nested submenu items are
            // skipped.
            foreach (var item in AssociatedObject.ContextMenu.Items)
            {
                var menu = item as MenuItem;
                if (menu != null && menu.Command != null)
                {
                    // A MenuItem re-queries its command's CanExecute when CanExecuteChanged is
                    // raised, which updates IsEnabled before the menu is shown.
                    menu.Command.TryRaiseCanExecuteChanged();
                }
            }
        }
        #endregion Protected Functions
    }
}
