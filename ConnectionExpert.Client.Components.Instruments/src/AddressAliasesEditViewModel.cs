/*
 * Backs a dialog that edits the aliases of one address. Bind loads the address's alias names
 * through the alias repository into Aliases. The add command and each alias's delete action then
 * edit that list, and Accept sends the edits to the API service. Removed aliases wait in
 * mDeletedAliases until Accept deletes them, and a selected alias that is not in Aliases is saved
 * as a new one. ClosingAction checks lengths, empty fields and name clashes with saved aliases
 * before the dialog may close. Bind must run first, because new aliases and the deletion fallback
 * copy VisaAddress from the bound model.
 */
#region Using

using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using Connectivity.Common;
using Connectivity.Presentation;
using Microsoft.Practices.Prism.PubSubEvents;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

#endregion Using

namespace ConnectionExpert.Client.Components.Instruments
{
    public class AddressAliasesEditViewModel : InstrumentEditViewModel, IHelpProvider
    {
        #region Fields

        private const string DefaultAliasSeed = "NewAlias";
        private readonly IAliasRepository mAliasRepository;
        private readonly IEventAggregator mEventAggregator;
        private readonly ObservableCollection<AliasViewModel> mAliases = new ObservableCollection<AliasViewModel>();
        /// <summary>
        /// Aliases removed from the list, kept until Accept deletes the saved alias named by each
        /// one's Source.
        /// </summary>
        private readonly ObservableCollection<AliasViewModel> mDeletedAliases = new ObservableCollection<AliasViewModel>();
        /// <summary>
        /// Set only by Bind; InitializeNewAlias and SetNewSelected read its VisaAddress, so it must
        /// be set before aliases are added or deleted.
        /// </summary>
        private AddressViewModel mModel;
        private AliasViewModel mSelectedAlias;
        private ICommand mAddCommand;
        private Action<AliasViewModel> mDefaultDeleteAliasAction;
        private Action<CancelEventArgs> mClosingAction;
        private NotificationViewModel mNotification;

        #endregion Fields

        #region Constructors

        public AddressAliasesEditViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            this.Header = SR.GetString("LabelHeaderEditAlias");
            mNotification = this.ServiceProvider.GetService<NotificationViewModel>();
            mAliasRepository = this.ServiceProvider.GetService<IAliasRepository>();
            mEventAggregator = serviceProvider.GetService<IEventAggregator>();
        }

        #endregion Constructors

        #region Properties

        public AliasViewModel SelectedAlias
        {
            get
            {
                return mSelectedAlias;
            }
            set
            {
                mSelectedAlias = value;
                // A null value is accepted and only raises the change notification.
                if (mSelectedAlias != null)
                {
                    mSelectedAlias.IsSelected = true;
                }

                this.OnPropertyChanged("SelectedAlias");
            }
        }

        public ObservableCollection<AliasViewModel> Aliases
        {
            get { return mAliases; }
        }

        public ICommand AddCommand
        {
            get
            {
                if (mAddCommand == null)
                {
                    mAddCommand = new Connectivity.Presentation.DelegateCommand(() =>
                    {
                        // The new alias gets a NewAlias-based name and the bound VISA address, is
                        // appended, and becomes the selection.
                        var newAlias = new AliasViewModel();
                        this.InitializeNewAlias(newAlias);
                        this.Aliases.Add(newAlias);
                        this.SelectedAlias = newAlias;
                    });
                    mAddCommand.TrySetCommandName("AddressAliasesEditViewModel_AddCommand");
                }

                return mAddCommand;
            }
        }

        public Action<AliasViewModel> DefaultDeleteAliasAction
        {
            get
            {
                if (mDefaultDeleteAliasAction == null)
                {
                    // Created once and shared as DeleteAction by every alias set up through
                    // InitializeNewAlias. The neighbour is chosen before the removal because
                    // SetNewSelected looks up the alias's index in Aliases.
                    mDefaultDeleteAliasAction = (alias) =>
                    {
                        SetNewSelected(alias);
                        this.Aliases.Remove(alias);
                        mDeletedAliases.Add(alias);
                    };
                }

                return mDefaultDeleteAliasAction;
            }
        }

        public NotificationViewModel Notification
        {
            get
            {
                return mNotification;
            }
        }

        public Action<CancelEventArgs> ClosingAction
        {
            get
            {
                if (mClosingAction == null)
                {
                    // Only an accepted close is checked. SelectedAlias is checked first, then each
                    // listed alias. Any failure sets Cancel so the dialog stays open, and each
                    // later failure overwrites the notification text.
                    mClosingAction = (args) =>
                    {
                        if (args.IsAccept())
                        {
                            var aliasRepository = this.ServiceProvider.GetService<IAliasRepository>();
                            this.SubmitValidate(args, this.SelectedAlias, aliasRepository);
                            this.Aliases.ForEach(alias => this.SubmitValidate(args, alias, aliasRepository));
                        }
                    };
                }

                return mClosingAction;
            }
        }

        private string SiclAddress { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Makes two checks. First the whole list and this alias are tested against the length and
        /// empty-field rules. Then, for a changed alias only, its name is compared with every saved
        /// alias in the repository.
        /// </summary>
        private void SubmitValidate(CancelEventArgs args, AliasViewModel alias, IAliasRepository aliasRepository)
        {
            if ((!CanAccept() || !AliasValid(alias)))
            {
                args.Cancel = true;
                string message = SR.GetString("LabelMessageAliasExisted");
                // Message priority: a name over 256 characters anywhere in the list, then an empty
                // source address on this alias, otherwise the already-exists text.
                if ((!string.IsNullOrEmpty(alias.Name) && alias.Name.Length > 256) || Aliases.Any(x => x.Name.Length > 256))
                {
                    message = SR.GetString("LabelMessageMaxLength");
                }
                else if (string.IsNullOrEmpty(alias.SourceAddress))
                {
                    message = SR.GetString("LabeMessageInvalidAlias");
                }

                DisplayNotificationMessage(message);
            }

            if (alias.IsDirty())
            {
                // Both names are lowered before comparing, so "NewAlias1" and "newalias1" count as
                // a clash.
                var aliasName = aliasRepository.GetAllAliases()
                                                     .Where(a => a.Name.ToLower() == alias.Name.ToLower());

                if (aliasName != null && aliasName.Count() > 0)
                {
                    args.Cancel = true;
                    DisplayNotificationMessage(SR.GetString("LabelMessageAliasExisted"));
                }
            }
        }

        private void DisplayNotificationMessage(string message)
        {
            Notification.NotificationText = message;
        }

        private void SetNewSelected(AliasViewModel alias)
        {
            // Fallback when this is the only alias: a blank alias carrying the bound VISA address,
            // not added to Aliases.
            AliasViewModel selectedAlias = new AliasViewModel { VisaName = mModel.VisaAddress };
            if (Aliases.Count > 1)
            {
                // Picks the previous alias, or the second one when the first is removed. In [A, B,
                // C], removing A gives index -1, which is replaced by 1, so B is selected.
                // Removing C gives index 1, which is also B.
                int newIndex = Aliases.IndexOf(alias) - 1;
                if (newIndex < 0)
                {
                    newIndex = 1;
                }

                selectedAlias = Aliases[newIndex];
            }

            this.SelectedAlias = selectedAlias;
        }

        private void InitializeNewAlias(AliasViewModel alias)
        {
            InitializeNewAlias(alias, string.Empty);
            // A saved alias containing the seed takes precedence over one that is only in the list
            // when choosing the name to continue from. With neither, the seed combined with "1" is
            // used.
            var lastAlias = Aliases.Where(a => a.Name.Contains(DefaultAliasSeed)).LastOrDefault();
            var lastSaved = mAliasRepository.GetAllAliases().Where(a => a.Name.Contains(DefaultAliasSeed)).LastOrDefault();
            var newAliasName = DefaultAliasSeed.Combine("1");
            if (lastSaved != null)
            {
                newAliasName = this.GenerateNewAliasName(lastSaved.Name);
            }
            else if (lastAlias != null)
            {
                newAliasName = this.GenerateNewAliasName(lastAlias.Name);
            }

            alias.Name = newAliasName;
        }

        private void InitializeNewAlias(AliasViewModel alias, string defaultAlias)
        {
            alias.Name = defaultAlias;
            alias.Source = defaultAlias;
            alias.VisaName = mModel.VisaAddress;
            alias.SourceAddress = mModel.VisaAddress;
            alias.DeleteAction = this.DefaultDeleteAliasAction;
            // An empty property name in PropertyChanged signals WPF bindings that every property
            // of this view model may have changed, so any edit to the alias refreshes the whole
            // dialog.
            alias.NotifyChangeHandler = () => OnPropertyChanged(string.Empty);
        }

        private string GenerateNewAliasName(string defaultAlias)
        {
            var lastAlias = Aliases.Where(a => a.Name.Contains(DefaultAliasSeed)).LastOrDefault();
            // Matches the exact name passed in. A name taken from the list rather than the
            // repository finds nothing here, so the suffix comes from lastAlias instead.
            var lastSaved = mAliasRepository.GetAllAliases().Where(a => a.Name == defaultAlias).FirstOrDefault();
            if (lastSaved != null || lastAlias != null)
            {
                // If GetSuffixNumber yields 3 for "NewAlias3", the first candidate is "NewAlias4".
                // While IsAliasNameUsed reports a candidate taken, the index keeps rising, to
                // "NewAlias5" and so on.
                int lastIndex = (lastSaved != null ? lastSaved.Name : (lastAlias != null ? lastAlias.Name : "")).GetSuffixNumber();

                lastIndex++;
                Func<string, int, string> formatAlias = (seed, index) =>
                {
                    return string.Format("{0}{1}", seed, index);
                };

                var aliasName = formatAlias(DefaultAliasSeed, lastIndex);
                while (IsAliasNameUsed(aliasName))
                {
                    lastIndex++;
                    aliasName = formatAlias(DefaultAliasSeed, lastIndex);
                }

                defaultAlias = aliasName;
            }

            return defaultAlias;
        }

        private bool IsAliasNameUsed(string name)
        {
            // Exact, case-sensitive comparison against saved aliases and the current list, unlike
            // the case-insensitive clash check in SubmitValidate.
            return mAliasRepository.GetAllAliases().Any(x => x.Name.Equals(name, StringComparison.InvariantCulture)) ||
                Aliases.Any(x => x.Name.Equals(name, StringComparison.InvariantCulture));
        }

        /// <summary>
        /// Stores the address model and its SICL address, then builds one list entry for each alias
        /// name the repository can resolve. Names it cannot resolve are skipped.
        /// </summary>
        public void Bind(AddressViewModel address)
        {
            mModel = address;
            this.SiclAddress = address.SiclAddress;
            if (address.Aliases != null)
            {
                foreach (var alias in address.Aliases)
                {
                    RawAliasModel aliasModel;
                    if (mAliasRepository.TryGet(alias, out aliasModel))
                    {
                        var newAlias = new AliasViewModel();
                        InitializeNewAlias(newAlias, string.Empty);
                        // Source keeps the saved name, so a later rename updates that alias and a
                        // deletion can find it in the repository.
                        newAlias.Source = aliasModel.Name;
                        newAlias.Name = aliasModel.Name;
                        Aliases.Add(newAlias);
                    }
                }
            }

            var selectedAlias = Aliases.FirstOrDefault();
            // With no aliases, the selection is a fresh blank alias kept outside Aliases. Accept
            // adds it as a new alias once the user gives it a name.
            if (selectedAlias == null)
            {
                selectedAlias = new AliasViewModel();
                InitializeNewAlias(selectedAlias, string.Empty);
            }

            this.SelectedAlias = selectedAlias ?? new AliasViewModel { VisaName = address.VisaAddress, NotifyChangeHandler = () => OnPropertyChanged(string.Empty) };
        }

        private bool AliasValid(AliasViewModel alias)
        {
            if (alias == null)
            {
                return false;
            }

            // An empty name passes here; CanAccept rejects empty names separately.
            return string.IsNullOrEmpty(alias.Name) || !(alias.Name.Length > 256);
        }

        public override bool CanAccept()
        {
            // Any listed alias with an empty name or VISA name, or a name over 256 characters,
            // blocks accepting.
            if (Aliases.Any(x => string.IsNullOrEmpty(x.Name) || string.IsNullOrEmpty(x.VisaName)
            || x.Name.Length > 256))
            {
                return false;
            }

            var dirtyAlias = Aliases.Where(a => a.IsDirty());
            // Reads as (no dirty alias and the selection unchanged or unnamed) ? deletions pending
            // : true. So when nothing was edited, the dialog can be accepted only if at least one
            // alias was removed.
            return (dirtyAlias == null || dirtyAlias.Count() <= 0) && (!SelectedAlias.IsDirty() || string.IsNullOrEmpty(SelectedAlias.Name)) ? mDeletedAliases.Count > 0 : true;
        }

        /// <summary>
        /// Runs the addition, then the deletions, then the updates in that order, awaiting each
        /// call. It then reloads the repository for the bound address and publishes a change event
        /// for each affected instrument. An exception stops the remaining calls and is shown as a
        /// notification, and the busy indicator is hidden either way.
        /// </summary>
        public override async void Accept(Connectivity.Presentation.DialogCompletedEventArgs args)
        {
            if (CanAccept())
            {
                this.ShowBusyIndicator();
                try
                {
                var notifyList = new List<InstrumentViewModel>();
                // The selection is saved as a new alias only when it is named and no listed alias
                // has the same name, as with the blank selection made by Bind or SetNewSelected.
                if (Aliases.Where(a => a.Name == SelectedAlias.Name).FirstOrDefault() == null &&
                    !string.IsNullOrEmpty(SelectedAlias.Name))
                {
                    await ApiService.AddOrUpdateAliasAsync(SelectedAlias.Name, SelectedAlias.VisaName, this.SiclAddress, null);
                    UpdateNotifyList(notifyList, SelectedAlias.VisaName);
                }

                foreach (var aliasVM in mDeletedAliases)
                {
                    RawAliasModel alias;
                    // Aliases with an empty Source were never saved, so there is nothing to delete
                    // for them.
                    if (!string.IsNullOrEmpty(aliasVM.Source)
                        && mAliasRepository.TryGet(aliasVM.Source, out alias))
                    {
                        await ApiService.DeleteAliasAsync(alias);
                        UpdateNotifyList(notifyList, alias.Address);
                    }
                }

                foreach (var update in Aliases)
                {
                    if (update.IsDirty())
                    {
                        // Source passes the previously saved name, which is empty for aliases
                        // added in this dialog.
                        await ApiService.AddOrUpdateAliasAsync(update.Name, update.VisaName, this.SiclAddress, update.Source);
                        UpdateNotifyList(notifyList, update.VisaName);
                    }
                }

                await ServiceProvider.UpdateAliasRepository(new RawAddressModel[] { mModel.Model });
                this.NotifyChangedInstruments(notifyList);
                }
                catch (Exception ex)
                {
                    DisplayNotificationMessage(ex.Message);
                }
                finally
                {
                    HideBusyIndicator();
                }
            }
        }

        private void UpdateNotifyList(List<InstrumentViewModel> notifyList, string visaAddress)
        {
            // Addresses with no matching instrument are skipped. An instrument affected by several
            // changes is added, and later published, once per change.
            var selectedInstrument = ServiceProvider.FindInstrument(visaAddress);
            if (selectedInstrument != null)
            {
                notifyList.Add(selectedInstrument);
            }
        }

        private void NotifyChangedInstruments(IEnumerable<InstrumentViewModel> notifyList)
        {
            foreach (var instrument in notifyList)
            {
                mEventAggregator.GetEvent<InstrumentAliasesChangedEvent>().Publish(instrument);
            }
        }

        public override string GetHelpTopic()
        {
            return "AddressAliasEditor";
        }

        #endregion Methods
    }
}
