/*
 * Fills a ContentControl with the custom setup view for an SDI instrument whenever the control's
 * DataContext changes. SetContent awaits GetCustomView and assigns whatever it returns, so a
 * non-SDI instrument, an empty agent name or a missing detail view model leaves the content null.
 * For an SDI instrument, GetCustomView takes the agent's view and view model from
 * ISdiCustomViewsProvider, loads manual-edit parameters from IApiService, and initializes the view
 * model before returning the view. When an SdiInstrumentEditEvent is published, the content is
 * replaced by a text block showing the LabelMessageReselect resource string.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Interactivity;
using Connectivity.Common;
using Microsoft.Practices.Prism.PubSubEvents;
using System.Linq;
using ConnectionExpert.Framework;
using Keysight.ConnectionExpert.Public;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;


namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Defines SDI setup behavior.
    /// </summary>
    public class SdiSetupBehavior : Behavior<ContentControl>
    {
        private SubscriptionToken _sdiEditToken;
        private int _loadVersion;

        #region Protected Functions

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.DataContextChanged += AssociatedObject_DataContextChanged;
            // The payload is passed on, but OnEditSdiInstrument never reads it, so every attached
            // instance swaps in the message whichever instrument was edited.
            _sdiEditToken = ServiceLocator.Current.GetService<IEventAggregator>().GetEvent<SdiInstrumentEditEvent>().Subscribe(instrument =>
            {
                OnEditSdiInstrument(instrument);
            });
        }
        /// <summary>
        /// Executes when edit the instrument.
        /// </summary>
        /// <param name="instrument">InstrumentViewModel instrument</param>
        private void OnEditSdiInstrument(InstrumentViewModel instrument)
        {
            AssociatedObject.Content = null;    
            var textBlock = new System.Windows.Controls.TextBlock();
            textBlock.Text = SR.GetString("LabelMessageReselect");
            AssociatedObject.Content = textBlock;
        }
        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.DataContextChanged -= AssociatedObject_DataContextChanged;
            if (_sdiEditToken != null)
            {
                ServiceLocator.Current.GetService<IEventAggregator>().GetEvent<SdiInstrumentEditEvent>().Unsubscribe(_sdiEditToken);
                _sdiEditToken = null;
            }
        }

        /// <summary>
        /// DataContext changed event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void AssociatedObject_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // A null DataContext leaves the current content in place rather than clearing it.
            if (AssociatedObject.DataContext != null)
            {
                var instrument = AssociatedObject.DataContext.As<InstrumentViewModel>();
                SetContent(instrument);
            }
        }

        /// <summary>
        /// Sets content.
        /// </summary>
        /// <param name="instrument">InstrumentViewModel instrument</param>
        private async void SetContent(InstrumentViewModel instrument)
        {
            // This is async void, so the DataContext handler returns before the view is ready; if
            // two loads overlap, only the most recently started one sets the content.
            var version = ++_loadVersion;
            var view = await GetCustomView(instrument);
            if (version == _loadVersion)
            {
                AssociatedObject.Content = view;
            }
        }

        /// <summary>
        /// Gets custom control.
        /// </summary>
        /// <param name="instrument">InstrumentViewModel instrument</param>
        /// <returns></returns>
        private async Task<UserControl> GetCustomView(InstrumentViewModel instrument)
        {
            // Only SDI instruments get a view; every other path returns null, which empties the
            // control.
            if (instrument.IsSdi)
            {
                // SdiAgent is overwritten from AgentName on every load, so the emptiness check
                // below in effect tests AgentName.
                instrument.SdiAgent = instrument.AgentName;
                var serviceProvider = ServiceLocator.Current.GetService<IServiceProvider>();
                var customViewsProvider = serviceProvider.GetService<ISdiCustomViewsProvider>();

                if (!string.IsNullOrEmpty(instrument.SdiAgent))
                {
                    // The view is fetched first but returned only when a view model exists, so it
                    // is never displayed without LocalInit having been called.
                    var component = customViewsProvider.GetSdiInstrumentDetailsUserControl(instrument.SdiAgent);
                    var viewModel = customViewsProvider.GetSdiDetailViewModel(instrument.SdiAgent);
                    if (null != viewModel)
                    {
                        var myInstrumentListViewModel = serviceProvider.GetService<MyInstrumentListViewModel>();
                        // The id is built with Combine from the first manually updated device's
                        // DeviceName and the first address's VisaAddress; a null anywhere up to
                        // DeviceName makes instrumentId null, while missing addresses only pass
                        // null into the last Combine.
                        string instrumentId = myInstrumentListViewModel?.GetManuallyUpdateInstrumentDevice(instrument.AgentName)?.FirstOrDefault()?.DeviceName?.Combine(" ")?.Combine(instrument.Addresses?.FirstOrDefault()?.VisaAddress);
                        // The await resumes on the captured WPF dispatcher context, so the view
                        // model set-up and the content assignment that follow run on the UI
                        // thread.
                        var manualEditParameters = await serviceProvider.GetService<IApiService>().GetManualEditParameters(instrument.AgentName, instrumentId);
                        var customDeviceProperties = new CustomDeviceProperties(manualEditParameters);
                        var repo = serviceProvider.GetService<IRawInstrumentRepository>();
                        var customUiModel = new SdiCustomUiModelAccess(repo);
                        // LocalInit receives the fetched parameters and a UI model over the raw
                        // instrument repository, and it completes before the view is handed back
                        // for display.
                        viewModel.LocalInit(customDeviceProperties, customUiModel);
                        return component;
                    }
                    return null;
                }
                return null;
            }
            return null;
        }
        #endregion Protected Functions
    }
}
