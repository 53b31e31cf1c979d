/*
 * WPF helpers: centring a window on its owner or the screen.
 */
using System;
using System.Windows;

namespace Connectivity.Presentation
{
    public static class WindowExtensions
    {
        /// <summary>Centres the window on its owner, or on the work area when it has none.</summary>
        public static void Center(this Window window)
        {
            var owner = window.Owner;
            var area = owner != null && owner.WindowState == WindowState.Normal
                ? new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight)
                : SystemParameters.WorkArea;
            window.Left = area.Left + (area.Width - window.ActualWidth) / 2;
            window.Top = area.Top + (area.Height - window.ActualHeight) / 2;
        }
    }
}
