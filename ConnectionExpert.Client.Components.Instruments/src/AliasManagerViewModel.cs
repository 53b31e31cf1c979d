/*
 * Loads the stored aliases into editable view models, lets the user add aliases with generated
 * names and delete them, and checks the list before saving. Aliases holds the visible entries and
 * mDeletedAliases holds removals that are still pending; both stay in memory until Commit runs.
 * Commit runs in a set order: it sends the deletions through the API service, then sends each
 * dirty alias, then rebuilds the alias repository from every instrument address, and finally
 * publishes one change event per affected instrument. StatusChanged fires on each edit, each
 * delete and at the end of Commit, so the host can query CanApply again.
 */
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.Presentation;
using ConnectionExpert.DataContracts;
using Connectivity.Common;
using Connectivity.Presentation;
using Microsoft.Practices.Prism.PubSubEvents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class AliasManagerViewModel: ControlViewModel, ISubmitableViewModel, IHelpProvider
    {
        /// <summary>
        /// Prefix for generated alias names; Combine joins it with a numeric suffix, and
        /// GetSuffixNumber reads that suffix back when choosing the next free name.
        /// </summary>
        private const string DefaultAliasSeed = "NewAlias";
        /// <summary>
        /// Raised through OnStatusChanged whenever an alias is edited or deleted and when Commit
        /// finishes.
        /// </summary>
        public event EventHandler StatusChanged;
        # region Properties
        private readonly ObservableCollection<AliasViewModel>        mAliases = new ObservableCollection<AliasViewModel>();
        /// <summary>
        /// Deletions wait here until Commit sends them to the backend. A non-empty list is enough
        /// for CanCommit to allow a save even when no alias is dirty.
        /// </summary>
        private readonly ObservableCollection<AliasViewModel>        mDeletedAliases = new ObservableCollection<AliasViewModel>();
        private IAliasRepository                    mAliasRepository;
        private IEventAggregator                    mEventAggregator;
        private IRawInstrumentRepository            mInstrumentRepository;

        private ICommand                            mAddCommand;
        private IApiService                         mApiService;
        private IBusyIndicateService                mBusyIndicateService;
        private Action<AliasViewModel>              mDefaultDeleteAliasAction;
        private Action<CancelEventArgs>             mClosingAction;

        private NotificationViewModel               mNotification;
        readonly IServiceProvider       mServiceProvider;


        # endregion Properties

        /// <summary>
        /// Every service is resolved once, here. Only a null provider throws; the services it
        /// returns are stored as they come.
        /// </summary>
        public AliasManagerViewModel(IServiceProvider serviceProvider)
        {
            if( serviceProvider == null ) {
                throw new ArgumentNullException("serviceProvider");
            }
            mServiceProvider = serviceProvider;
            mApiService = mServiceProvider.GetService<IApiService>();
            mAliasRepository = mServiceProvider.GetService<IAliasRepository>();
            mEventAggregator = mServiceProvider.GetService<IEventAggregator>();
            mInstrumentRepository = mServiceProvider.GetService<IRawInstrumentRepository>();
            mBusyIndicateService = mServiceProvider.GetService<IBusyIndicateService>();

            mNotification = mServiceProvider.GetService<NotificationViewModel>();
        }

        # region Properties
        public ObservableCollection<AliasViewModel> Aliases { get { return mAliases; } }

        #endregion Properties

        #region Methods

        protected override void OnLoad()
        {
            base.OnLoad();
            // An alias whose SelectedInstrument is still null after initialization is left out of
            // the list. It is also not added to mDeletedAliases, so Commit never deletes it.
            foreach(var alias in mAliasRepository.GetAllAliases()) {
                AliasViewModel model = GenerateViewModel(alias);
                if( model.SelectedInstrument != null ) {
                    Aliases.Add(model);
                }
            }
        }
        #endregion Methods

        #region ISubmitableViewModel Members

        /// <summary>
        /// invokes when the dialog is closed with Ok button (and validation was successful) or apply button is clicked.
        /// </summary>
        /// <param name="e"> event contains the Result value the dialog closed with - True for Ok button or false for Apply button</param>
        public void Accept(DialogCompletedEventArgs e)
        {
            // we can now commit our changes
            if(CanCommit()) {
                // Accept does nothing when validation fails or when there is nothing to save.
                Commit();
            }
        }
        public NotificationViewModel Notification
        {
            get { return mNotification; }
        }

        public Action<CancelEventArgs> ClosingAction
        {
            get
            {
                if( mClosingAction == null ) {
                    // The delegate is created once and then reused. It first clears any old
                    // message. Validation runs only when the dialog is accepted and at least one
                    // alias is dirty, so closing with only deletions pending skips it.
                    mClosingAction = delegate (CancelEventArgs args)
                    {
                        DisplayNotificationMessage(string.Empty);
                        var changedAlias = Aliases.Where(a => a.IsDirty()).FirstOrDefault();
                        if( args.IsAccept() && changedAlias != null ) {
                            var aliasRepository = ServiceProvider.GetService<IAliasRepository>();
                            // SubmitValidate runs for every alias. An alias that is itself invalid
                            // replaces the message; otherwise the first message shown is kept.
                            Aliases.ForEach(alias =>
                            {
                                SubmitValidate(args, alias, aliasRepository);
                            });
                        }
                    };
                }
                return mClosingAction;
            }
        }

        /// <summary>
        /// Submit when clicked on OK
        /// </summary>
        /// <param name="args">event</param>
        /// <param name="alias">alias</param>
        /// <param name="aliasRepository">repository</param>
        private void SubmitValidate(CancelEventArgs args, AliasViewModel alias, IAliasRepository aliasRepository)
        {
            // CanCommit checks the whole list, but the message is chosen from this one alias. A
            // name over 256 characters gives the max-length text, and an empty VisaName gives
            // the invalid-alias text. Any other case shows the "already exists" text only when
            // no message is shown yet.
            if( !CanCommit() ) {
                args.Cancel = true;
                string message = null;
                if( !string.IsNullOrEmpty(alias.Name) && alias.Name.Length > 256 ) {
                    message = SR.GetString("LabelMessageMaxLength");
                }
                else if( string.IsNullOrEmpty(alias.VisaName) ) {
                    message = SR.GetString("LabeMessageInvalidAlias");
                }
                else if( string.IsNullOrEmpty(Notification.NotificationText) ) {
                    message = SR.GetString("LabelMessageAliasExisted");
                }
                if( message != null ) {
                    DisplayNotificationMessage(message);
                }
            }
        }

        private void DisplayNotificationMessage(string message)
        {
            Notification.NotificationText = message;
        }
        /// <summary>
        /// invokes when the dialog is applied.
        /// save the changed value
        /// </summary>
        public void Apply()
        {
            // we can now commit our changes (if possible)
            if(CanCommit()) {
                Commit();
            }
        }
        /// <summary>
        /// checks if the changes can be committed.
        /// </summary>
        /// <returns>true if the model is valid, false other wise</returns>
        public bool CanApply()
        {
            return CanCommit();
        }
        public bool CanCancel()
        {
            return true;
        }
        public void Cancel()
        {

        }
        public bool CanAccept()
        {
            return true;
        }

        public IServiceProvider ServiceProvider
        {
            get
            {
                return mServiceProvider;
            }
        }

        #endregion ISubmitableViewModel Members

        #region Commands

        public ICommand AddCommand
        {
            get
            {
                if( mAddCommand == null ) {
                    mAddCommand = new DelegateCommand(() =>
                    {
                        // InitializeNewAlias adds the new alias only when the instrument repository
                        // has at least one instrument. Otherwise the command does nothing.
                        var newAlias = new AliasViewModel();
                        InitializeNewAlias(newAlias);
                    });
                    mAddCommand.TrySetCommandName("AliasManagerViewModel_AddCommand");
                }
                return mAddCommand;
            }
        }

        public Action<AliasViewModel> DefaultDeleteAliasAction
        {
            get
            {
                if( mDefaultDeleteAliasAction == null ) {
                    // A deleted alias moves from Aliases into mDeletedAliases, and this also
                    // happens to new, unsaved aliases. Commit later skips those because their
                    // Source is empty.
                    mDefaultDeleteAliasAction = delegate (AliasViewModel alias)
                    {
                        Aliases.Remove(alias);
                        mDeletedAliases.Add(alias);
                        OnStatusChanged();
                    };
                }
                return mDefaultDeleteAliasAction;
            }

        }

        #region Alias Methods

        /// <summary>
        /// Check to see if the commit operations can be performed on UI
        /// </summary>
        /// <returns></returns>
        private bool CanCommit()
        {
            bool canCommit = true;

            // Rejects the list if any alias has an empty Name or VisaName, or a Name longer than
            // 256 characters. Names are checked for duplicates only after this test passes.
            if(Aliases.FirstOrDefault(a => string.IsNullOrEmpty(a.Name) || string.IsNullOrEmpty(a.VisaName) || (!string.IsNullOrEmpty(a.Name) && a.Name.Length > 256 )) != null) {
                canCommit = false;
            }
            else {
                bool hasDuplicateName = false;
                List<string> aliasNames = new List<string>();
                foreach(var alias in Aliases) {
                    // The duplicate check ignores case because both sides are lowered with
                    // ToLower; for example, "Scope" and "scope" count as duplicates.
                    if(aliasNames.Contains(alias.Name.ToLower())) {
                        hasDuplicateName = true;
                        break;
                    }
                    else {
                        aliasNames.Add(alias.Name.ToLower());
                    }
                }
                canCommit = !hasDuplicateName;
            }
            var anyChange = Aliases.Where(a => a.IsDirty()).FirstOrDefault();

            // A save is allowed only when the list is valid and something changed, meaning at
            // least one dirty alias or one pending deletion.
            return canCommit && (anyChange != null || mDeletedAliases.Count > 0);
        }

        /// <summary>
        /// Commit changes on Alias 
        /// </summary>
        private async void Commit()
        {
            ShowBusyIndicator();
            DisplayNotificationMessage(string.Empty);
            try {
            List<InstrumentViewModel> notifyList = new List<InstrumentViewModel>();
            // Remove deleted aliases
            foreach(var alias in mDeletedAliases) {
                RawAliasModel deleteAlias;
                // Only aliases that have a Source, meaning a stored name, and that the repository
                // still knows are deleted. The instrument is found through the address the
                // repository holds, not through the edited VisaName.
                if (!string.IsNullOrEmpty(alias.Source) && mAliasRepository.TryGet(alias.Source, out deleteAlias)) {
                    await mApiService.DeleteAliasAsync(deleteAlias);
                    UpdateNotifyList(notifyList, deleteAlias.Address);
                }
            }
            // The list is cleared after the loop so that a later CanCommit no longer counts these
            // deletions as pending.
            mDeletedAliases.Clear();
            //After deletion are done. Now repository after process new aliases.
            //Added the Update Process for the repository update after adding the new aliases to avoid the failure of the new alias 
            //in the repository due unknown failure in ICs device resources.
            foreach (var update in Aliases)
            {
                if (update.IsDirty())
                {
                    // The SiclAddress comes from the instrument address whose VisaAddress equals
                    // the alias's VisaName. If no address matches, the alias is not sent and its
                    // Source fields stay unchanged.
                    var instrument = mInstrumentRepository.GetInstruments().SelectMany(i => i.GetAddresses()).Where(a => a.VisaAddress == update.VisaName).FirstOrDefault();
                    if (instrument != null)
                    {
                        var siclAddress = instrument.SiclAddress;
                        // The old Source name is passed along with the new values, which lets the
                        // backend match an alias that was renamed.
                        await mApiService.AddOrUpdateAliasAsync(update.Name, update.VisaName, siclAddress, update.Source);
                        // The instrument at the old address is notified before Source and
                        // SourceAddress are moved to the saved values. The instrument at the new
                        // address is notified after. An instrument found at both addresses is
                        // added twice and so gets two events.
                        UpdateNotifyList(notifyList, update.SourceAddress);
                        update.Source = update.Name;
                        update.SourceAddress = update.VisaName;
                        UpdateNotifyList(notifyList, update.VisaName);
                    }
                }
            }
            // The alias repository is rebuilt from all instrument addresses only after every API
            // call has finished, so it reflects the whole batch.
            await mServiceProvider.UpdateAliasRepository(mInstrumentRepository.GetInstruments().SelectMany(i => i.GetAddresses()));
            NotifyChangedInstruments(notifyList);
            }
            catch( Exception ex ) {
                DisplayNotificationMessage(ex.Message);
            }
            finally {
                HideBusyIndicator();
                OnStatusChanged();
            }
        }

        private void UpdateNotifyList(List<InstrumentViewModel> notifyList, string visaAddress)
        {
            // If no instrument matches the address, nothing is added to the list.
            var findInstrument = ServiceProvider.FindInstrument(visaAddress);
            if(findInstrument != null) {
                notifyList.Add(findInstrument);
            }
        }

        private void NotifyChangedInstruments(IEnumerable<InstrumentViewModel> updatedList)
        {
            foreach(var instrument in updatedList) {
                // One InstrumentAliasesChangedEvent is published for each list entry, so duplicate
                // entries lead to repeated events.
                mEventAggregator.GetEvent<InstrumentAliasesChangedEvent>().Publish(instrument);
            }
        }
        private void ShowBusyIndicator()
        {
            mBusyIndicateService.Show();
        }
        private void HideBusyIndicator()
        {
            mBusyIndicateService.Hide();
        }

        private AliasViewModel GenerateViewModel(RawAliasModel alias)
        {
            // Source and SourceAddress keep the stored name and address, while Name and VisaName
            // start as copies that the user edits.
            AliasViewModel aliasViewModel = new AliasViewModel
            {
                Source = alias.Name,
                SourceAddress = alias.Address,
                Name = alias.Name,
                VisaName = alias.Address
            };

            aliasViewModel.InitializeInstruments(mInstrumentRepository);
            aliasViewModel.InitializeSelection();
            aliasViewModel.DeleteAction = DefaultDeleteAliasAction;
            aliasViewModel.NotifyChangeHandler = () => { OnStatusChanged(); };
            return aliasViewModel;
        }
        #endregion Alias Methods

        /// <summary>
        /// initalize new alias.
        /// </summary>
        /// <param name="alias"> alias viewmodel </param>
        private void InitializeNewAlias(AliasViewModel alias)
        {
            if(mInstrumentRepository.Instruments.Count > 0) {
                // The starting point is the last alias, in list order, whose name contains the
                // seed. If none exists, the first name is the seed combined with "1".
                var lastAlias = Aliases.Where(a => a.Name.Contains(DefaultAliasSeed)).LastOrDefault();
                string aliasName = lastAlias != null ? GenerateNewAliasName(lastAlias.Name) : DefaultAliasSeed.Combine("1");
                alias.Name = aliasName;
                alias.InitializeInstruments(mInstrumentRepository);
                alias.DeleteAction = DefaultDeleteAliasAction;
                alias.NotifyChangeHandler = () => { OnStatusChanged(); };
                Aliases.Add(alias);
            }
        }

        /// <summary>
        /// Recursive function to generate the new alias name
        /// </summary>
        /// <param name="defaultAlias">default our alias seed</param>
        /// <returns></returns>
        string GenerateNewAliasName(string defaultAlias)
        {
            // When the candidate name is already used, the method reads its suffix number, adds
            // one and calls itself again with the seed and the new number. For example, if names
            // with suffixes 2 and 3 both exist, starting from 2 gives 3, 3 gives 4, and the 4 name
            // is returned because it is unused.
            var alias = Aliases.Where(a => a.Name == defaultAlias).FirstOrDefault();
            if(alias != null) {
                int number = alias.Name.GetSuffixNumber();
                number++;
                defaultAlias = GenerateNewAliasName(DefaultAliasSeed.Combine(number.ToString()));
            }
            return defaultAlias;
        }

        protected virtual void OnStatusChanged()
        {
            if(StatusChanged != null) {
                StatusChanged(this, EventArgs.Empty);
            }
        }
        #endregion Commands

        #region ProvideHelp

        public string GetHelpTopic()
        {
            // This key is what IHelpProvider hands to the help system for this dialog.
            return "AliasManager";
        }
       
        #endregion ProvideHelp
    }
}
