/*
 * Backs the dialog that confirms removal of one instrument: the constructor resolves its services
 * and builds the header, tip and confirmation text, and Accept performs the removal behind a busy
 * indicator. Removal runs in a fixed order. It clears the instrument's favorite addresses if the
 * instrument is in the favorite settings, then deletes each of its connections and waits for those
 * operation sessions. Next it deletes the aliases that point at the deleted addresses, and it
 * publishes RemoveDiscoveredInstrumentEvent only when favorites were changed.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Connectivity.Presentation;
using Connectivity.Common;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Keysight.CustomUiAgentInterfaces.Model;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class ConfirmDeleteInstrumentViewModel : InstrumentEditViewModel
    {
        private const string Connector = ", ";
        /// <summary>
        /// The instrument row being removed; it supplies the icon, message text, model and
        /// addresses.
        /// </summary>
        private InstrumentViewModel mInstrument;
        private IBusyIndicateService mBusyIndicateService;
        private IApiService mApiService;
        private IAliasRepository mAliasRepository;

        private string mConfirmMessage = string.Empty;
        private string mTipMessage;

        public ConfirmDeleteInstrumentViewModel(IServiceProvider serviceProvider, InstrumentViewModel instrument)
         : base(serviceProvider)
        {
            mInstrument = instrument;
            mApiService = serviceProvider.GetService<IApiService>();
            mBusyIndicateService = serviceProvider.GetService<IBusyIndicateService>();
            mAliasRepository = serviceProvider.GetService<IAliasRepository>();
            ConfirmMessage = GenerateConfirmMessage();

            IResourceProvider resource = serviceProvider.GetService<IResourceProvider>();
            Header = resource.GetString("LabelRemove");
            mTipMessage = resource.GetString("LabelMessageConfirmDeleteInstrument");
        }

        public string IconPath
        {
            get => mInstrument.IconPath;
        }

        public string ConfirmMessage
        {
            get => mConfirmMessage;
            set
            {
                if (mConfirmMessage != value)
                {
                    mConfirmMessage = value;
                    OnPropertyChanged(nameof(ConfirmMessage));
                }
            }
        }

        public string TipMessage
        {
            get => mTipMessage;
        }

        private string GenerateConfirmMessage()
        {
            StringBuilder builder = new StringBuilder();
            // For Model "M1", Manufacturer "Maker" and FriendlyAddress "A1", the message is "M1,
            // Maker", then a line break, then "A1"; an unknown model shows the unknown label
            // followed by the localized instrument label.
            if (mInstrument.Model == KnownConstants.DisplayState_Unknown)
            {
                builder.Append(KnownConstants.DisplayState_Unknown).Append(SR.GetString("LabelMessage_Instrument"));
            }
            else
            {
                builder.Append(mInstrument.Model).Append(Connector).Append(mInstrument.Manufacturer);
            }

            builder.Append(Environment.NewLine).Append(mInstrument.FriendlyAddress);

            return builder.ToString();
        }

        public override async void Accept(DialogCompletedEventArgs args)
        {
            // Base dialog handling runs first, and the busy indicator stays up until the end; if
            // the model is null or the favorite check fails, nothing is deleted and the indicator
            // is just hidden.
            base.Accept(args);
            ShowBusyIndicator();
            var instrument = mInstrument.GetInstrumentModel();
            if (instrument != null)
            {
                var checkResult = await mApiService.GetInstrumentInFavSettings(instrument.Id);
                if (checkResult.Success)
                {
                    bool fireDiscoverRemoved = false;
                    // A true result means the instrument is in the favorite settings, so its
                    // favorite addresses are unmarked by persistent id and the removal event is
                    // published at the end.
                    if (checkResult.Result)
                    {
                        string[] addrPid = instrument.GetAddresses().Where(a => a.FavoriteConnection).Select(a => a.PersistentId).ToArray();
                        await mApiService.ChangeAddressesFavoriteSettingAsync(instrument.Id, addrPid, false);
                        fireDiscoverRemoved = true;
                    }

                    // Snapshot of the addresses, so the deletion loop and DeleteAliases both work
                    // on the same fixed set.
                    var deletingAddresses = mInstrument.Addresses.ToArray();
                    var sessionList = new System.Collections.Generic.List<OperationSession>();
                    foreach (var item in deletingAddresses)
                    {
                        // Each call is awaited in turn and returns an operation session; the
                        // sessions are collected and waited on together below, and every status
                        // update goes to the busy indicator.
                        OperationSession session = await mApiService.DeleteConnection(item.PersistentId);
                        sessionList.Add(session);
                    }

                    await ApiService.WaitSessionsFinished(sessionList, session =>
                    {
                        UpdateBusyIndicatorStatus(session?.Status);
                    });

                    // Aliases are removed only after all connection sessions have finished.
                    await DeleteAliases(deletingAddresses);

                    if (fireDiscoverRemoved)
                    {
                        EventAggregator.GetEvent<RemoveDiscoveredInstrumentEvent>().Publish(new RawInstrumentModel[] { instrument });
                    }
                }
            }

            HideBusyIndicator();
        }

        private async Task DeleteAliases(RawAddressModel[] deletingAddresses)
        {
            // Aliases for every address are gathered first, then each one is deleted through the
            // API and removed from the local repository, one at a time; when no alias matches,
            // nothing is called.
            var deletingAliases = new System.Collections.Generic.List<RawAliasModel>();
            foreach (var item in deletingAddresses)
            {
                var aliases = mAliasRepository.GetAliases(item.VisaAddress);
                deletingAliases.AddRange(aliases);
            }

            foreach (var deletingAlias in deletingAliases)
            {
                await mApiService.DeleteAliasAsync(deletingAlias);
                mAliasRepository.Remove(new RawAliasModel[] { deletingAlias });
            }
        }
    }
}
