/*
 * One cell of a route column, tracking whether trigger line TriggerLine is routed left, routed
 * right or not routed at the boundary at ColumnNumber, and exposing commands that change that
 * route. Each route method checks its permission flag and writes the source bus and trigger into
 * the model arrays of DataParent (left) or of the segment after it (right). It then clears the
 * opposite route, updates the flags, raises notifications for the derived properties and asks for
 * the trigger line to be refreshed. Hover setters drive separate Active flags used for
 * highlighting.
 */
using Connectivity.Presentation;
using ConnectionExpert.DataContracts;
using System.ComponentModel;
using System.Text;
using System.Windows.Input;

namespace ConnectionExpert.Client.Components.Chassis
{
    /// <summary>
    /// GetRoute in TriggerConvertExtensions fills in the flags; every route and permission flag
    /// starts false until it is set.
    /// </summary>
    public class RouteRowViewModel : TriggerRowViewModel
    {
        /// <summary>
        /// Column index of the cell
        /// </summary>
        public int ColumnNumber { get; set; }

        /// <summary>
        /// Trigger line index of the cell
        /// </summary>
        public int TriggerLine { get; set; }

        /// <summary>
        /// Bus number
        /// </summary>
        public int SourceBus { get; set; }
        /// <summary>
        /// Trigger number
        /// </summary>
        public int SourceTrigger { get; set; }

        /// <summary>
        /// Gets or sets the can this toggle value
        /// </summary>
        public bool IsEditable
        {
            get { return mIsEditable; }
            // Every setter in this class follows the same pattern: it stores and notifies only
            // when the value differs, so assigning the current value raises nothing.
            set
            {
                if (mIsEditable != value)
                {
                    mIsEditable = value;
                    OnPropertyChanged("IsEditable");
                }
            }
        }

        /// <summary>
        /// Gets or sets the left is default state
        /// </summary>
        public bool IsLeftReservationDefault
        {
            get { return mIsLeftReservationDefault; }
            set
            {
                if (mIsLeftReservationDefault != value)
                {
                    mIsLeftReservationDefault = value;
                    OnPropertyChanged("IsLeftReservationDefault");
                }
            }
        }

        /// <summary>
        /// Gets or sets the right is default state
        /// </summary>
        public bool IsRightReservationDefault
        {
            get { return mIsRightReservationDefault; }
            set
            {
                if (mIsRightReservationDefault != value)
                {
                    mIsRightReservationDefault = value;
                    OnPropertyChanged("IsRightReservationDefault");
                }
            }
        }

        /// <summary>
        /// Gets or sets the left route availability state
        /// </summary>
        public bool CanRouteLeft
        {
            get { return mCanRouteLeft; }
            set
            {
                if (mCanRouteLeft != value)
                {
                    mCanRouteLeft = value;
                    OnPropertyChanged("CanRouteLeft");
                }
            }
        }

        /// <summary>
        /// Gets or sets the right route availability state
        /// </summary>
        public bool CanRouteRight
        {
            get { return mCanRouteRight; }
            set
            {
                if (mCanRouteRight != value)
                {
                    mCanRouteRight = value;
                    OnPropertyChanged("CanRouteRight");
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the empty button should be enabled
        /// </summary>
        public bool CanEmptyRoute
        {
            get { return mCanEmptyRoute; }
            set
            {
                if (mCanEmptyRoute != value)
                {
                    mCanEmptyRoute = value;
                    OnPropertyChanged("CanEmptyRoute");
                }
            }
        }

        /// <summary>
        /// Gets or sets the can this toggle value
        /// </summary>
        public bool IsEnable
        {
            get { return mIsEnable; }
            set
            {
                // IsEnable gates only ToggleRouteCommand; RouteLeftCommand and RouteRightCommand
                // check CanRouteLeft and CanRouteRight themselves, and RouteEmptyCommand checks no
                // flag.
                if (mIsEnable != value)
                {
                    mIsEnable = value;
                    OnPropertyChanged("IsEnable");
                }
            }
        }

        /// <summary>
        /// Is route left
        /// </summary>
        public bool IsRouteLeft
        {
            get { return mIsRouteLeft; }
            set
            {
                if (mIsRouteLeft != value)
                {
                    mIsRouteLeft = value;
                    OnPropertyChanged("IsRouteLeft");
                }
            }
        }
        /// <summary>
        /// Is route right
        /// </summary>
        public bool IsRouteRight
        {
            get { return mIsRouteRight; }
            set
            {
                if (mIsRouteRight != value)
                {
                    mIsRouteRight = value;
                    OnPropertyChanged("IsRouteRight");
                }
            }
        }
        /// <summary>
        /// Is route none
        /// </summary>
        public bool IsRouteEmpty
        {
            // This value is derived from the two route flags and raises no notification of its
            // own; UpdateRouteEmpty raises it after every route change.
            get { return !IsRouteLeft && !IsRouteRight; }
        }

        /// <summary>
        /// Is active state for the control
        /// </summary>
        public bool IsActive
        {
            get { return mIsActive; }
            set
            {
                if (mIsActive != value)
                {
                    mIsActive = value;
                    OnPropertyChanged("IsActive");
                }
            }
        }
        /// <summary>
        /// UpdateLeftActive sets this when HoverLeft changes; it is true only while the left
        /// control is hovered and a left route is allowed. IsRightActive works the same way with
        /// HoverRight and CanRouteRight.
        /// </summary>
        public bool IsLeftActive
        {
            get { return mIsLeftActive; }
            set
            {
                if (mIsLeftActive != value)
                {
                    mIsLeftActive = value;
                    OnPropertyChanged("IsLeftActive");
                }
            }
        }
        /// <summary>
        /// Unlike the left and right flags, this follows HoverEmpty alone and does not check
        /// CanEmptyRoute.
        /// </summary>
        public bool IsEmptyActive
        {
            get { return mIsEmptyActive; }
            set
            {
                if (mIsEmptyActive != value)
                {
                    mIsEmptyActive = value;
                    OnPropertyChanged("IsEmptyActive");
                }
            }
        }
        public bool IsRightActive
        {
            get { return mIsRightActive; }
            set
            {
                if (mIsRightActive != value)
                {
                    mIsRightActive = value;
                    OnPropertyChanged("IsRightActive");
                }
            }
        }

        /// <summary>
        /// Is Route hover state for the control
        /// </summary>
        public bool Hover
        {
            get { return mHover; }
            set
            {
                if (mHover != value)
                {
                    mHover = value;
                    // IsActive is notified before Hover's own notification. It is recomputed only
                    // here, so a later change to IsEnable leaves it as it is until the next hover
                    // change.
                    UpdateActive();
                    OnPropertyChanged("Hover");
                }
            }
        }
        /// <summary>
        /// Is Left Route hover state for the control
        /// </summary>
        public bool HoverLeft
        {
            get { return mHoverLeft; }
            set
            {
                if (mHoverLeft != value)
                {
                    mHoverLeft = value;
                    UpdateLeftActive();
                    OnPropertyChanged("HoverLeft");
                }
            }
        }
        /// <summary>
        /// Is Empty Route hover state for the control
        /// </summary>
        public bool HoverEmpty
        {
            get { return mHoverEmpty; }
            set
            {
                if (mHoverEmpty != value)
                {
                    mHoverEmpty = value;
                    UpdateEmptyActive();
                    OnPropertyChanged("HoverEmpty");
                }
            }
        }
        /// <summary>
        /// Is Right Route hover state for the control
        /// </summary>
        public bool HoverRight
        {
            get { return mHoverRight; }
            set
            {
                if (mHoverRight != value)
                {
                    mHoverRight = value;
                    UpdateRightActive();
                    OnPropertyChanged("HoverRight");
                }
            }
        }

        /// <summary>
        /// Left tip based on state
        /// </summary>
        public string RouteLeftTip
        {
            get
            {
                // While a left route exists, the getter returns the removal tip and ignores the
                // stored value; the stored tip is shown only when there is no left route.
                if (IsRouteLeft)
                {
                    return SR.GetString("TipRouteRemove");
                }

                return mRouteLeftTip;
            }
            set
            {
                // This notifies only when the stored fallback changes; switches between the stored
                // tip and the removal tip are announced by UpdateRouteEmpty instead.
                if(mRouteLeftTip != value)
                {
                    mRouteLeftTip = value;
                    OnPropertyChanged("RouteLeftTip");
                }
            }
        }
        /// <summary>
        /// Right tip based on state
        /// </summary>
        public string RouteRightTip
        {
            get
            {
                // Same rule as RouteLeftTip, keyed on IsRouteRight.
                if (IsRouteRight)
                {
                    return SR.GetString("TipRouteRemove");
                }

                return mRouteRightTip;
            }
            set
            {
                if (mRouteRightTip != value)
                {
                    mRouteRightTip = value;
                    OnPropertyChanged("RouteRightTip");
                }
            }
        }
        /// <summary>
        /// Empty route tip
        /// </summary>
        public string RouteEmptyTip
        {
            get { return mRouteEmptyTip; }
            set
            {
                if (mRouteEmptyTip != value)
                {
                    mRouteEmptyTip = value;
                    OnPropertyChanged("RouteEmptyTip");
                }
            }
        }

        /// <summary>
        /// A diagnostic summary of the route and permission flags, with no change notification.
        /// </summary>
        public string Description
        {
            get
            {
                return $"Route left:{IsRouteLeft}, Route right:{IsRouteRight}, Is enable {IsEnable}, IsLeftDefault:{IsLeftReservationDefault}, IsRightDefault:{IsRightReservationDefault}, CanEmpty:{CanEmptyRoute}, CanRouteLeft:{CanRouteLeft}, CanRouteRight:{CanRouteRight}";
            }
        }

        /// <summary>
        /// Route Left Command
        /// </summary>
        public ICommand RouteLeftCommand
        {
            get
            {
                // Each command is created on first read and cached, so every binding gets the same
                // instance.
                if (mRouteLeftCommand == null)
                {
                    mRouteLeftCommand = new DelegateCommand(RouteLeft);
                }
                return mRouteLeftCommand;
            }
        }
        /// <summary>
        /// Route Right Command
        /// </summary>
        public ICommand RouteRightCommand
        {
            get
            {
                if (mRouteRightCommand == null)
                {
                    mRouteRightCommand = new DelegateCommand(RouteRight);
                }
                return mRouteRightCommand;
            }
        }

        /// <summary>
        /// Route Empty Command
        /// </summary>
        public ICommand RouteEmptyCommand
        {
            get
            {
                if (mRouteEmptyCommand == null)
                {
                    mRouteEmptyCommand = new DelegateCommand(RouteEmpty);
                }
                return mRouteEmptyCommand;
            }
        }

        public ICommand ToggleRouteCommand
        {
            get
            {
                if (mToggleRouteCommand == null)
                {
                    // Each call cycles the route: empty goes to right, right goes to left, and
                    // left goes to empty, skipping any step whose flag is false. For example, with
                    // CanRouteRight false an empty route goes straight to left. Nothing happens
                    // unless IsEnable is true, or when no allowed step exists.
                    mToggleRouteCommand = new DelegateCommand(() =>
                    {
                        if (IsEnable)
                        {
                            if (!IsRouteLeft && !IsRouteRight)
                            {
                                if (CanRouteRight)
                                {
                                    RouteRight();
                                }
                                else if (CanRouteLeft)
                                {
                                    RouteLeft();
                                }
                            }
                            else if (IsRouteRight)
                            {
                                if (CanRouteLeft)
                                {
                                    RouteLeft();
                                }
                                else if (CanEmptyRoute)
                                {
                                    RouteEmpty();
                                }
                            }
                            else if (IsRouteLeft)
                            {
                                if (CanEmptyRoute)
                                {
                                    RouteEmpty();
                                }
                                else if (CanRouteRight)
                                {
                                    RouteRight();
                                }
                            }
                        }
                    });
                }
                return mToggleRouteCommand;
            }
        }

        /// <summary>
        /// Backing fields for the lazily created commands, null until the matching property is
        /// first read.
        /// </summary>
        private ICommand mRouteLeftCommand;
        private ICommand mRouteRightCommand;
        private ICommand mRouteEmptyCommand;
        private ICommand mToggleRouteCommand;
        private bool mIsEditable = false;
        private bool mCanRouteLeft = false;
        private bool mCanRouteRight = false;
        private bool mCanEmptyRoute = false;
        private bool mIsEnable = false;
        private bool mIsRouteLeft = false;
        private bool mIsRouteRight = false;
        private bool mIsActive;
        private bool mIsLeftActive;
        private bool mIsEmptyActive;
        private bool mIsRightActive;
        private bool mHover;
        private bool mHoverLeft;
        private bool mHoverEmpty;
        private bool mHoverRight;
        private bool mIsLeftReservationDefault;
        private bool mIsRightReservationDefault;

        /// <summary>
        /// Fallback tips are looked up once when the row is created; RouteLeftTip and RouteRightTip
        /// show them only while there is no route on that side.
        /// </summary>
        private string mRouteLeftTip = SR.GetString("TipRouteLeft");
        private string mRouteRightTip = SR.GetString("TipRouteRight");
        private string mRouteEmptyTip = SR.GetString("TipRouteClear");

        /// <summary>
        /// Update the active display state
        /// </summary>
        private void UpdateActive()
        {
            // Both hover and IsEnable are required, so with IsEnable false the cell never
            // highlights, however it is hovered.
            IsActive = Hover && IsEnable;
        }
        private void UpdateLeftActive()
        {
            IsLeftActive = HoverLeft && CanRouteLeft;
        }
        private void UpdateEmptyActive()
        {
            IsEmptyActive = HoverEmpty;
        }
        private void UpdateRightActive()
        {
            IsRightActive = HoverRight && CanRouteRight;
        }

        /// <summary>
        /// Toggle left route
        /// </summary>
        private void RouteLeft()
        {
            // Without permission nothing changes, not even the display, and no update is
            // requested.
            if (!CanRouteLeft)
            {
                return;
            }

            // An existing left route is removed instead, so the command acts as a toggle; removal
            // zeroes only DataParent's entry for this trigger line.
            if (IsRouteLeft)
            {
                // update the source
                SourceTrigger = 0;
                SourceBus = 0;

                // Update the model
                if (DataParent != null)
                {
                    // Zero is the value GetRoute treats as not connected.
                    DataParent.RoutingSourceBus[TriggerLine] = 0;
                    DataParent.RoutingSourceTrigger[TriggerLine] = 0;
                }

                // update the display
                IsRouteLeft = false;
            }
            else
            {
                // update the source
                SourceTrigger = TriggerLine;
                // Left routes store bus ColumnNumber + 1 and right routes store bus ColumnNumber.
                // GetRoute reads the same convention back: with ColumnNumber 2, a source bus of 3
                // marks a left route and 2 marks a right route.
                SourceBus = ColumnNumber + 1;

                // Update the model
                if (DataParent != null)
                {
                    // if we are routing right then clear that route
                    if (IsRouteRight)
                    {
                        // The old right route lives in the next segment, so it is cleared while
                        // IsRouteRight still holds; clearing the flag first would leave that entry
                        // behind.
                        var next = DataParent.Parent.GetNext(DataParent);
                        if (next != null)
                        {
                            next.RoutingSourceBus[TriggerLine] = 0;
                            next.RoutingSourceTrigger[TriggerLine] = 0;
                        }
                    }

                    // With no DataParent, only the row's Source values and flags change, and the
                    // model is untouched.
                    DataParent.RoutingSourceBus[TriggerLine] = SourceBus;
                    DataParent.RoutingSourceTrigger[TriggerLine] = SourceTrigger;

                    // up date the left
                    DataParent.Parent.TryGetSegment(ColumnNumber);
                }

                // Right is cleared before left is set, so at the end only IsRouteLeft is true.
                IsRouteRight = false;
                IsRouteLeft = true;
            }

            // IsRouteEmpty and the tips are derived from the route flags and raise nothing
            // themselves, so their notifications are sent here before the line update is
            // requested.
            UpdateRouteEmpty();
            RequestUpdate(TriggerLine);
        }

        /// <summary>
        /// Toggle right route
        /// </summary>
        private void RouteRight()
        {
            if (!CanRouteRight)
            {
                return;
            }

            // Removal touches only the next segment's entry, mirroring where a right route is
            // stored.
            if (IsRouteRight)
            {
                // update the source
                SourceTrigger = 0;
                SourceBus = 0;

                // Update the model
                if (DataParent != null)
                {
                    // When GetNext returns null, no model entry changes, but the flag below is
                    // still cleared.
                    var segment = DataParent.Parent.GetNext(DataParent);
                    if (segment != null)
                    {
                        segment.RoutingSourceBus[TriggerLine] = 0;
                        segment.RoutingSourceTrigger[TriggerLine] = 0;
                    }
                }

                // update the display
                IsRouteRight = false;
            }
            else
            {
                // update the source
                SourceTrigger = TriggerLine;
                SourceBus = ColumnNumber;

                // Update the model
                if (DataParent != null)
                {
                    // if we are routing left then clear that route
                    if (IsRouteLeft)
                    {
                        // The old left route lives in DataParent, so it is zeroed before the right
                        // route is written to the next segment.
                        DataParent.RoutingSourceBus[TriggerLine] = 0;
                        DataParent.RoutingSourceTrigger[TriggerLine] = 0;
                    }

                    // If there is no next segment, the right route is shown as set even though
                    // nothing is written to the model.
                    var segment = DataParent.Parent.GetNext(DataParent);
                    if (segment != null)
                    {
                        segment.RoutingSourceBus[TriggerLine] = SourceBus;
                        segment.RoutingSourceTrigger[TriggerLine] = SourceTrigger;
                    }
                }

                IsRouteLeft = false;
                IsRouteRight = true;
            }

            UpdateRouteEmpty();
            RequestUpdate(TriggerLine);
        }

        /// <summary>
        /// Toggle to no route
        /// </summary>
        private void RouteEmpty()
        {
            // empty both routes
            if (DataParent != null)
            {
                // Each side is cleared only where its flag says a route exists, so the flags must
                // still hold their old values here; they are reset after this block.
                if (IsRouteLeft)
                {
                    DataParent.RoutingSourceBus[TriggerLine] = 0;
                    DataParent.RoutingSourceTrigger[TriggerLine] = 0;
                }
                if (IsRouteRight)
                {
                    var segment = DataParent.Parent.GetNext(DataParent);
                    if (segment != null)
                    {
                        segment.RoutingSourceBus[TriggerLine] = 0;
                        segment.RoutingSourceTrigger[TriggerLine] = 0;
                    }
                }
            }

            // update the display
            IsRouteRight = false;
            IsRouteLeft = false;

            UpdateRouteEmpty();
            RequestUpdate(TriggerLine);

            // update the source
            SourceTrigger = 0;
            // Here SourceBus and SourceTrigger are zeroed after the update request, whereas
            // RouteLeft and RouteRight set them before touching the model.
            SourceBus = 0;
        }

        /// <summary>
        /// Update the empty route button's state
        /// </summary>
        private void UpdateRouteEmpty()
        {
            // The tips are included because their getters switch to the removal text while a route
            // exists on that side.
            OnPropertyChanged("IsRouteEmpty");
            OnPropertyChanged("RouteRightTip");
            OnPropertyChanged("RouteLeftTip");
        }

        /// <summary>
        /// Update the state of the view model
        /// </summary>
        public override void Update()
        {
            // The row is handed to its parent's UpdateRoute; with no parent attached, the call
            // does nothing.
            if (Parent != null)
            {
                Parent.UpdateRoute(this);
            }
        }

        /// <summary>
        /// This is called to remove other routes when the signal is to be routed to another location that is not adjacent to this block
        /// </summary>
        public void RemoveRouteRight()
        {
            if (DataParent != null)
            {
                // When this row routes left, the next segment's entry is left alone; otherwise it
                // is zeroed. Only the model changes: the route flags, SourceBus and SourceTrigger
                // keep their values, and no update is requested.
                if (!IsRouteLeft)
                {
                    var segment = DataParent.Parent.GetNext(DataParent);
                    if (segment != null)
                    {
                        segment.RoutingSourceBus[TriggerLine] = 0;
                        segment.RoutingSourceTrigger[TriggerLine] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// This is called to remove other routes when the signal is to be routed to another location that is not adjacent to this block
        /// </summary>
        public void RemoveRouteLeft()
        {
            if (DataParent != null)
            {
                // This mirrors RemoveRouteRight: DataParent's entry is zeroed unless this row
                // routes right, and the row's own state is untouched.
                if (!IsRouteRight)
                {
                    DataParent.RoutingSourceBus[TriggerLine] = 0;
                    DataParent.RoutingSourceTrigger[TriggerLine] = 0;
                }
            }
        }
    }
}
