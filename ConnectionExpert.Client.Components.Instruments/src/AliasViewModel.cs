/*
 * Holds the editable state of one alias row: a name mapped to a VISA address, plus the favorite
 * instruments and favorite addresses the user can pick from. The owner first calls
 * InitializeInstruments to load favorite instruments, then InitializeSelection to select the
 * instrument whose addresses include the current VisaName. Changing SelectedInstrument refills
 * Addresses and may fill in VisaName. IsDirty compares the edited values with Source and
 * SourceAddress, and deletion is handed to whatever DeleteAction is set.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Connectivity.Presentation;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class AliasViewModel : NotifyChangeViewModel
    {
        private string mName = string.Empty;
        private string mVisaName = string.Empty;
        private ObservableCollection<InstrumentKey> mInstruments = new ObservableCollection<InstrumentKey>();
        private ObservableCollection<string> mAddresses = new ObservableCollection<string>();
        private ICommand mDeleteCommand;
        private bool mIsSelected;
        /// <summary>
        /// Set by InitializeInstruments; selection changes and address loading read it, so it must
        /// be set before SelectedInstrument is assigned.
        /// </summary>
        private IRawInstrumentRepository mInstrumentRepository;

        private InstrumentKey mSelectedInstrument;
        public string Name
        {
            get => mName;
            set
            {
                if (mName != value)
                {
                    mName = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public string VisaName
        {
            get => mVisaName;
            set
            {
                if (mVisaName != value)
                {
                    mVisaName = value;
                    OnPropertyChanged(nameof(VisaName));
                }
            }
        }

        /// <summary>
        /// Name and address as first loaded; IsDirty compares against them, and they raise no
        /// change notifications.
        /// </summary>
        public string Source { get; set; } = string.Empty;
        public string SourceAddress { get; set; } = string.Empty;

        public ObservableCollection<InstrumentKey> Instruments
        {
            get => mInstruments;
        }

        public ObservableCollection<string> Addresses
        {
            get => mAddresses;
        }

        public InstrumentKey SelectedInstrument
        {
            get => mSelectedInstrument;
            set
            {
                // Compared by reference, so a different InstrumentKey object with the same
                // contents still counts as a change and reloads the addresses.
                if (!ReferenceEquals(mSelectedInstrument, value))
                {
                    mSelectedInstrument = value;
                    OnPropertyChanged(nameof(SelectedInstrument));
                    OnSelectedInstrumentChanged();
                }
            }
        }

        public ICommand DeleteCommand
        {
            get
            {
                if (mDeleteCommand == null)
                {
                    // Built once on first access; it can run only while DeleteAction is set, and
                    // it passes this row so the owner knows which alias to remove.
                    mDeleteCommand = new DelegateCommand(() => { DeleteAction?.Invoke(this); }, () => DeleteAction != null);
                    mDeleteCommand.TrySetCommandName("AliasViewModel_DeleteCommand");
                }

                return mDeleteCommand;
            }
        }

        public bool IsSelected
        {
            get => mIsSelected;
            set
            {
                if (mIsSelected != value)
                {
                    mIsSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public Action<AliasViewModel> DeleteAction { get; set; }

        public bool IsDirty()
        {
            // For example, Source "scope1" with Name edited to "scope2" gives true, and restoring
            // both values gives false again.
            return Name != Source || VisaName != SourceAddress;
        }

        public void InitializeInstruments(IRawInstrumentRepository instrumentRepository)
        {
            mInstrumentRepository = instrumentRepository;
            var instruments = mInstrumentRepository.GetInstruments();
            foreach (RawInstrumentModel instrument in instruments.Where(i => i.IsFavorite))
            {
                Instruments.Add(instrument.GetInstrumentKey());
            }
        }

        public void InitializeSelection()
        {
            // Takes the first favorite instrument that has any address whose VisaAddress equals
            // VisaName, looking up each key through the repository indexer.
            var current = Instruments.Where(i => mInstrumentRepository.Instruments[i].GetAddresses().Where(a => a.VisaAddress == VisaName).FirstOrDefault() != null).FirstOrDefault();
            if (current != null)
            {
                SelectedInstrument = current;
                InitializeAddresses(current);
            }
            else
            {
                // No favorite instrument owns the address, so a placeholder key is added and
                // selected; if the repository does not know it, OnSelectedInstrumentChanged then
                // adds VisaName to Addresses.
                var unknown = new InstrumentKey()
                {
                    AgentName = "<Unknown>",
                    Id = "<Unknown>",
                    ParentHashKey = "<Unknown>"
                };

                Instruments.Add(unknown);
                SelectedInstrument = unknown;
            }
        }

        private void InitializeAddresses(InstrumentKey currentInstrument)
        {
            // Addresses is cleared and refilled only when the repository knows SelectedInstrument;
            // otherwise the list is left unchanged.
            if (mInstrumentRepository.Instruments.TryGetValue(SelectedInstrument, out RawInstrumentModel instrument))
            {
                Addresses.Clear();
                var addresses = instrument?.GetAddresses().Where(a => a.FavoriteConnection).Select(a => a.VisaAddress);
                if (addresses != null)
                {
                    foreach (var address in addresses)
                    {
                        Addresses.Add(address);
                    }
                }
            }
        }

        private void OnSelectedInstrumentChanged()
        {
            if (SelectedInstrument != null)
            {
                InitializeAddresses(SelectedInstrument);
                if (mInstrumentRepository.Instruments.TryGetValue(SelectedInstrument, out RawInstrumentModel instrument))
                {
                    // An empty VisaName takes the first favorite address, or null when there is
                    // none; a VisaName already set is kept.
                    VisaName = string.IsNullOrEmpty(VisaName) ? Addresses.FirstOrDefault() : VisaName;
                }
                else
                {
                    // Keeps the current address visible as a choice when the selected key is not
                    // in the repository.
                    Addresses.Add(VisaName);
                }
            }
        }
    }
}
