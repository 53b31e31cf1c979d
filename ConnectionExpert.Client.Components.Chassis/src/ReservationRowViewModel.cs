/*
 * Models one trigger line's reservation cell in a segment. Reserving sets the default label and
 * marks the line as owned, while releasing clears the label, removes any route that reaches this
 * segment from either side and clears ownership. Label and IsDefaultReserver together decide
 * IsEmpty and the tooltip, so a change to either one recomputes TipContent and Description. Both
 * actions write the line's state into DataParent's Reservations and TriggerOwners, indexed by
 * TriggerLine. They also ask the parent column to refresh that line, so that neighbouring routes
 * are re-evaluated.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Presentation;

namespace ConnectionExpert.Client.Components.Chassis
{
    public class ReservationRowViewModel : TriggerRowViewModel
    {
        /// <summary>
        /// Owner name written both to Label and to DataParent.TriggerOwners when this row reserves
        /// its line.
        /// </summary>
        private const string DefaultLabel = "Keysight_Persistent";

        private string mLabel;
        private string mTipContent;
        private bool mIsDefaultReserver;
        private bool mIsEmpty;
        private bool mIsActive;
        private bool mShowTip;
        private int mSlotCount;
        private ICommand mReserveCommand;
        private ICommand mUnreserveCommand;
        private ICommand mToggleReserveCommand;
        private readonly ObservableCollection<CellViewModel> mCells = new ObservableCollection<CellViewModel>();

        public ReservationRowViewModel()
        {
        }

        #region Properties
        public int TriggerLine { get; set; }

        public string Label
        {
            get { return this.mLabel; }
            set
            {
                if (this.mLabel != value)
                {
                    this.mLabel = value;
                    // IsEmpty is set before UpdateTip runs, so the tip is chosen from the new
                    // label; a null label and an empty label both count as empty.
                    this.IsEmpty = string.IsNullOrEmpty(this.mLabel);
                    this.UpdateTip();
                    this.OnPropertyChanged("Label");
                }
            }
        }

        public string TipContent
        {
            get { return this.mTipContent; }
            set
            {
                if (this.mTipContent != value)
                {
                    this.mTipContent = value;
                    this.OnPropertyChanged("TipContent");
                }
            }
        }

        public bool IsDefaultReserver
        {
            get { return this.mIsDefaultReserver; }
            set
            {
                if (this.mIsDefaultReserver != value)
                {
                    this.mIsDefaultReserver = value;
                    // Ownership decides between the unreserve tip and the unavailable tip, so the
                    // tip is recomputed here as well.
                    this.UpdateTip();
                    this.OnPropertyChanged("IsDefaultReserver");
                }
            }
        }

        public bool IsEmpty
        {
            get { return this.mIsEmpty; }
            set
            {
                if (this.mIsEmpty != value)
                {
                    this.mIsEmpty = value;
                    this.OnPropertyChanged("IsEmpty");
                }
            }
        }

        public bool IsActive
        {
            get { return this.mIsActive; }
            set
            {
                if (this.mIsActive != value)
                {
                    this.mIsActive = value;
                    // ShowTip simply follows IsActive. Reserve and Unreserve hide the tip, and it
                    // shows again only when IsActive next changes to true.
                    this.UpdateShowTip();
                    this.OnPropertyChanged("IsActive");
                }
            }
        }

        public bool ShowTip
        {
            get { return this.mShowTip; }
            set
            {
                if (this.mShowTip != value)
                {
                    this.mShowTip = value;
                    this.OnPropertyChanged("ShowTip");
                }
            }
        }

        public int SlotCount
        {
            get { return this.mSlotCount; }
            set
            {
                if (this.mSlotCount != value)
                {
                    this.mSlotCount = value;
                    // A changed count discards every existing cell and adds that many new ones,
                    // each sharing this row's Settings. For example, going from 4 to 6 gives six
                    // fresh cells, not two appended ones. A count of 0 or below leaves Cells
                    // empty.
                    this.Cells.Clear();
                    for (int index = 0; index < this.mSlotCount; ++index)
                    {
                        this.Cells.Add(new CellViewModel() { Settings = this.Settings });
                    }
                    this.OnPropertyChanged("SlotCount");
                }
            }
        }

        public ObservableCollection<CellViewModel> Cells
        {
            get { return this.mCells; }
        }
        #endregion

        #region Commands

        public ICommand ReserveCommand
        {
            get
            {
                if (this.mReserveCommand == null)
                {
                    this.mReserveCommand = new DelegateCommand(() => this.Reserve());
                }

                return this.mReserveCommand;
            }
        }

        public ICommand UnreserveCommand
        {
            get
            {
                if (this.mUnreserveCommand == null)
                {
                    this.mUnreserveCommand = new DelegateCommand(() => this.Unreserve());
                }

                return this.mUnreserveCommand;
            }
        }

        public ICommand ToggleReserveCommand
        {
            get
            {
                if (this.mToggleReserveCommand == null)
                {
                    // The action comes from the current state: an empty row is reserved, and any
                    // other row goes to Unreserve, which ignores rows held by another owner.
                    this.mToggleReserveCommand = new DelegateCommand(
                        () => 
                        {
                            if (this.IsEmpty)
                            {
                                this.Reserve();
                            }
                            else
                            {
                                this.Unreserve();
                            }
                        });
                }

                return this.mToggleReserveCommand;
            }
        }

        private void Reserve()
        {
            // These need to be done before we test if the route reservation is possible in an Update
            this.ShowTip = false;
            this.IsDefaultReserver = true;
            this.Label = DefaultLabel;

            // This refresh runs before DataParent is written, so at that moment only the
            // view-model state shows the new reservation.
            this.RequestUpdate(this.TriggerLine);

            if (this.DataParent != null)
            {
                this.DataParent.Reservations[this.TriggerLine] = true;
                this.DataParent.TriggerOwners[this.TriggerLine] = DefaultLabel;
            }
        }

        private void Unreserve()
        {
            // Only lines this row reserved for itself can be released; a line held by another
            // owner is left untouched.
            if (!this.IsDefaultReserver) return;

            this.ShowTip = false;
            this.IsDefaultReserver = false;
            this.Label = string.Empty;

            // Remove routes
            RouteRowViewModel route = this.Parent.GetRoute(this.Parent.Index, this.TriggerLine);
            if (route != null && route.IsRouteLeft)
            {
                route.IsRouteLeft = false;
                route.RemoveRouteLeft();
            }

            route = this.Parent.GetRoute(this.Parent.Index - 1, this.TriggerLine);
            if (route != null && route.IsRouteRight)
            {
                route.IsRouteRight = false;
                route.RemoveRouteRight();
            }

            if (this.DataParent != null)
            {
                this.DataParent.Reservations[this.TriggerLine] = false;
                this.DataParent.TriggerOwners[this.TriggerLine] = string.Empty;
            }

            // Unlike Reserve, the refresh here is requested after DataParent is cleared, so routes
            // are re-evaluated against the released state.
            this.RequestUpdate(this.TriggerLine);
        }

        #endregion

        #region Private

        private void UpdateShowTip()
        {
            this.ShowTip = this.IsActive;
        }

        private void UpdateTip()
        {
            // A missing label means the line is free and has no description. The default owner
            // means the line is ours, and any other label means another owner holds it; both of
            // these cases put the label into the formatted description.
            if (this.IsEmpty)
            {
                this.TipContent = "Click to reserve";
                this.Description = null;
            }
            else if (this.IsDefaultReserver)
            {
                this.TipContent = "Click to unreserve";
                this.Description = string.Format(SR.GetString("TooltipKeysightReservationMessage"), this.Label);
            }
            else
            {
                this.TipContent = "Unavailable";
                this.Description = string.Format(SR.GetString("TooltipNonKeysightReservationMessage"), this.Label);
            }
        }
        
        #endregion
    }
}
