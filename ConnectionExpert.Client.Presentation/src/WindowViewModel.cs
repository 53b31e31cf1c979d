/*
 * Holds a window's size, position, minimum size, startup location and state as view-model
 * properties. Each property raises a change notification through the base class only when its
 * value actually changes. Three commands are built lazily on first read and then cached. Each
 * command runs a protected virtual hook, so subclasses react to closing, activation and
 * deactivation by overriding the hooks rather than replacing the commands. The Bind extension
 * wires a window to these members: it reads StartupLocation once and binds the rest.
 */
namespace ConnectionExpert.Client.Presentation
{
    using System.Windows;
    using System.Windows.Input;
    using Connectivity.Presentation;

    public class WindowViewModel : ControlViewModel
    {
        /// <summary>
        /// Starting values give an 800 by 560 window with a minimum of 300 by 200, and Left and Top
        /// start at 0.
        /// </summary>
        private int mWidth = 800;
        private int mHeight = 560;
        private int mMinWidth = 300;
        private int mMinHeight = 200;
        private int mLeft;
        private int mTop;
        private WindowStartupLocation mStartupLocation = WindowStartupLocation.CenterScreen;
        /// <summary>
        /// Left at its default value, which is WindowState.Normal.
        /// </summary>
        private WindowState mWindowState;
        private ICommand mCloseCommand;
        private ICommand mActivatedCommand;
        private ICommand mDeactivatedCommand;

        public ICommand CloseCommand
        {
            get
            {
                // Built on first read and cached, so every binding and caller shares one command
                // instance.
                if (mCloseCommand == null)
                {
                    // OnClose is the action the command runs, and OnClosing's result is handed to
                    // the command as its second delegate.
                    mCloseCommand = new DelegateCommand(() => { OnClose(); }, () => { return OnClosing(); });
                }

                return mCloseCommand;
            }
        }

        public ICommand ActivatedCommand
        {
            get
            {
                if (mActivatedCommand == null)
                {
                    mActivatedCommand = new DelegateCommand(() => { OnActivated(); });
                }

                return mActivatedCommand;
            }
        }

        public ICommand DeactivatedCommand
        {
            get
            {
                if (mDeactivatedCommand == null)
                {
                    mDeactivatedCommand = new DelegateCommand(() => { OnDeactivated(); });
                }

                return mDeactivatedCommand;
            }
        }

        public int Width
        {
            get { return mWidth; }

            set
            {
                // A write of the same value, such as one echoed back by a two-way binding, is
                // ignored and raises no notification. The other setters follow the same pattern.
                if (mWidth != value)
                {
                    mWidth = value;
                    OnPropertyChanged(nameof(Width));
                }
            }
        }

        public int Height
        {
            get { return mHeight; }

            set
            {
                if (mHeight != value)
                {
                    mHeight = value;
                    OnPropertyChanged(nameof(Height));
                }
            }
        }

        public int Left
        {
            get { return mLeft; }

            set
            {
                if (mLeft != value)
                {
                    mLeft = value;
                    OnPropertyChanged(nameof(Left));
                }
            }
        }

        public int Top
        {
            get { return mTop; }

            set
            {
                if (mTop != value)
                {
                    mTop = value;
                    OnPropertyChanged(nameof(Top));
                }
            }
        }

        public int MinHeight
        {
            get { return mMinHeight; }

            set
            {
                if (mMinHeight != value)
                {
                    mMinHeight = value;
                    OnPropertyChanged(nameof(MinHeight));
                }
            }
        }

        public int MinWidth
        {
            get { return mMinWidth; }

            set
            {
                if (mMinWidth != value)
                {
                    mMinWidth = value;
                    OnPropertyChanged(nameof(MinWidth));
                }
            }
        }

        public WindowStartupLocation StartupLocation
        {
            get { return mStartupLocation; }

            set
            {
                if (mStartupLocation != value)
                {
                    mStartupLocation = value;
                    OnPropertyChanged(nameof(StartupLocation));
                }
            }
        }

        public WindowState WindowState
        {
            get { return mWindowState; }

            set
            {
                if (mWindowState != value)
                {
                    mWindowState = value;
                    OnPropertyChanged(nameof(WindowState));
                }
            }
        }

        /// <summary>
        /// Empty hook run by CloseCommand; override it to react when the window closes.
        /// </summary>
        protected virtual void OnClose()
        {
        }

        /// <summary>
        /// Returns true by default; overrides supply the value that CloseCommand's second delegate
        /// returns.
        /// </summary>
        protected virtual bool OnClosing()
        {
            return true;
        }

        /// <summary>
        /// Hook run by ActivatedCommand; OnDeactivated below is the matching hook for
        /// DeactivatedCommand, and both are empty by default.
        /// </summary>
        protected virtual void OnActivated()
        {
        }

        protected virtual void OnDeactivated()
        {
        }
    }
}
