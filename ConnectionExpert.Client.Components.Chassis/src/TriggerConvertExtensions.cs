using ConnectionExpert.DataContracts;
using System;
using System.Linq;
using System.Text;

namespace ConnectionExpert.Client.Components.Chassis
{
    /// <summary>
    /// Provider data access abstractions over the chassis trigger model
    /// </summary>
	public static class TriggerConvertExtensions
    {
        /// <summary>
        /// Try and get the label for the specified segment and trigger line index
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static string TryGetLabel(this RawChassisTriggerSegmentModel segment, int index)
        {
            // make sure that the segment has the data we need
            if (segment == null || segment.TriggerOwners.Count <= index || index < 0)
            {
                return string.Empty;
            }

            return segment.TriggerOwners[index];
        }

        /// <summary>
        /// Try and get the message value for the specified segment and trigger line index
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static string TryGetMessage(this RawChassisTriggerSegmentModel segment, int index)
        {
            // make sure that the segment has the data we need
            if (segment == null || !segment.Messages.Any() || segment.Messages.Count <= index || index < 0)
            {
                return string.Empty;
            }

            return segment.Messages[index];
        }
        /// <summary>
        /// Try and get the default reservation for the specified segment and trigger line index
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static bool TryGetDefaultReserve(this RawChassisTriggerSegmentModel segment, int index)
        {
            // make sure that the segment has the data we need
            if (segment == null || segment.DefaultReservations.Count <= index || index < 0)
            {
                return false;
            }

            return segment.DefaultReservations[index];
        }
        /// <summary>
        /// Try and get the reservation state for the specified segment and trigger line index
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static bool TryGetReserveState(this RawChassisTriggerSegmentModel segment, int index)
        {
            // make sure that the segment has the data we need
            if (segment == null || segment.Reservations.Count <= index || index < 0)
            {
                return false;
            }

            return segment.Reservations[index];
        }

        /// <summary>
        /// Try and get the route value for the specified segment and trigger line index
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static int TryGetRouteSourceBus(this RawChassisTriggerSegmentModel segment, int index)
        {
            // make sure that the segment has the data we need
            if (segment == null || segment.RoutingSourceBus.Count <= index || index < 0)
            {
                return 0;
            }

            var left = segment.RoutingSourceBus[index];

            // try to up date the left value
            var nextSegment = segment.Parent.GetNext(segment);
            if (nextSegment == null)
            {
                return left;
            }

            var right = nextSegment.RoutingSourceBus[index];

            if (right > segment.Number + 1)
            {
                return left;
            }

            if(left < segment.Number)
            {
                return right;
            }
            return Math.Max(left, right);
        }
        /// <summary>
        /// Try and get the route value for the specified segment and trigger line index
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static int TryGetRouteSourceTrigger(this RawChassisTriggerSegmentModel segment, int index)
        {
            // make sure that the segment has the data we need
            if (segment == null || segment.RoutingSourceTrigger.Count <= index || index < 0)
            {
                return 0;
            }

            return segment.RoutingSourceTrigger[index];
        }

        /// <summary>
        /// Get the  routed segment at the specified index
        /// </summary>
        /// <param name="chassis"></param>
        /// <param name="segmentIndex"></param>
        /// <returns></returns>
        public static RawChassisTriggerSegmentModel TryGetSegment(this RawChassisRounteModel chassis, int segmentIndex)
        {
            RawChassisTriggerSegmentModel segment = null;
            if (chassis == null || segmentIndex < 0 || segmentIndex > chassis.Segments.Count() - 1)
            {
                return segment;
            }

            segment = chassis.Segments.ElementAt(segmentIndex);

            return segment;
        }

        /// <summary>
        /// Determine if the trigger line is reserved by Others
        /// </summary>
        /// <param name="chassis"></param>
        /// <param name="segmentIndex"></param>
        /// <param name="lineIndex"></param>
        /// <returns></returns>
        public static bool IsReservedByOthers(this RawChassisRounteModel chassis, int segmentIndex, int lineIndex)
        {
            var segment = chassis.TryGetSegment(segmentIndex);
            if (segment == null)
            {
                return false;
            }

            return !segment.TryGetDefaultReserve(lineIndex) && segment.TryGetReserveState(lineIndex);
        }

        /// <summary>
        /// Determine if the triger line is reserved by default
        /// </summary>
        /// <param name="chassis"></param>
        /// <param name="segmentIndex"></param>
        /// <param name="lineIndex"></param>
        /// <returns></returns>
        public static bool IsReservedByDefault(this RawChassisRounteModel chassis, int segmentIndex, int lineIndex)
        {
            var segment = chassis.TryGetSegment(segmentIndex);
            if (segment == null)
            {
                return false;
            }

            return segment.TryGetDefaultReserve(lineIndex) && segment.TryGetReserveState(lineIndex);
        }

        /// <summary>
        /// Create a segment column view model from the raw model
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        public static SegmentColumnViewModel ToViewModel(this RawChassisTriggerSegmentModel segment, int column)
        {
            var viewModel = new SegmentColumnViewModel();
            viewModel.Name = segment.Number.ToString();
            viewModel.Index = column;

            // Chassis Name Row
            var nameRow = new SegmentHeaderRowViewModel
            {
                Label = $"Bus {segment.Number}",
                Description = string.Format(SR.GetString("TooltipBusHeaderMessage"), segment.Number, segment.Slots.FirstOrDefault(), segment.Slots.LastOrDefault()),
                Index = -3
            };
            viewModel.Add(nameRow);

            // Slot Header Row
            var slotRow = new SlotLabelRowViewModel(segment.Slots) { Index = -2 };
            viewModel.Add(slotRow);

            // Model Name Row
            var modelRow = new ModelNameRowViewModel(segment.Slots.Count) { Index = -1 };
            viewModel.Add(modelRow);

            // reservation Grid
            for (var i = 0; i < segment.TriggerCount; i++)
            {
                var reservationRow = new ReservationRowViewModel();
                reservationRow.Index = i;
                reservationRow.TriggerLine = i;
                reservationRow.DataParent = segment;
                reservationRow.SlotCount = segment.Slots.Count;

                // Get the label, msg, reserve, and defaults
                reservationRow.Label = segment.TryGetLabel(i);
                reservationRow.IsDefaultReserver = segment.TryGetDefaultReserve(i);
                reservationRow.Message = segment.TryGetMessage(i);

                viewModel.Add(reservationRow);
            }

            return viewModel;
        }

        /// <summary>
        /// Create a route column view model from the raw model
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="columnNumber"></param>
        /// <returns></returns>
        public static RouteColumnViewModel ToRouteViewModel(this RawChassisTriggerSegmentModel segment, int columnNumber)
        {
            var viewModel = new RouteColumnViewModel();
            viewModel.ColumnNumber = columnNumber;
            viewModel.Name = columnNumber.ToString();
            viewModel.Index = columnNumber;

            // Blank heigh row
            var minWidths = new EmptyRowViewModel()
            {
                HeightUpdater = vm => vm.Height = TriggerSettings.Default.BusHeaderHeight,
                Index = -3
            };
            viewModel.Add(minWidths);

            // Empty row
            var header = new EmptyRowViewModel()
            {
                HeightUpdater = vm => vm.Height = TriggerSettings.Default.SlotHeaderHeight,
                Index = -2
            };
            viewModel.Add(header);

            // Route Header
            var routeHeaderRow = new RouteHeaderRowViewModel
            {
                Label = "Routes",
                Index = -1,
                Description = SR.GetString("TooltipRoutesMessage")
            };
            viewModel.Add(routeHeaderRow);

            for (int i = 0; i < segment.TriggerCount; i++)
            {
                var route = segment.GetRoute(i, columnNumber);
                viewModel.Add(route);
            }
            return viewModel;
        }

        public static EmptyRouteColumnViewModel ToEmptyRouteViewModel(this RawChassisTriggerSegmentModel segment, int columnNumber)
        {
            var viewModel = new EmptyRouteColumnViewModel() { Name = $"Empty {columnNumber}" };

            // Blank heigh row
            var minWidths = new EmptyRowViewModel()
            {
                HeightUpdater = vm => vm.Height = TriggerSettings.Default.BusHeaderHeight,
                Index = -3
            };
            viewModel.Add(minWidths);

            // Empty row
            var header = new EmptyRowViewModel()
            {
                HeightUpdater = vm => vm.Height = TriggerSettings.Default.SlotHeaderHeight,
                Index = -2
            };
            viewModel.Add(header);

            // Route Header
            var routeHeaderRow = new RouteHeaderRowViewModel
            {
                Label = "Routes N/A",
                Index = -1,
                Description = SR.GetString("TooltipRoutesNAMessage")
            };
            viewModel.Add(routeHeaderRow);

            return viewModel;
        }

        /// <summary>
        /// Create the route row for the segment and index
        /// </summary>
        /// <param name="segment"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static RouteRowViewModel GetRoute(this RawChassisTriggerSegmentModel segment, int index, int column)
        {
            var routeRow = new RouteRowViewModel();
            routeRow.Index = index;
            routeRow.ColumnNumber = column;
            routeRow.TriggerLine = index;
            routeRow.DataParent = segment;

            // Get the SourceBus and SourceTrigger
            routeRow.SourceBus = segment.TryGetRouteSourceBus(index);
            routeRow.SourceTrigger = segment.TryGetRouteSourceTrigger(index);

            // can edit the cell
            routeRow.IsEnable = routeRow.CanRouteEdit();

            // toggle states
            routeRow.CanRouteRight = TriggerConvertExtensions.CanRouteRight(routeRow);
            routeRow.CanRouteLeft = TriggerConvertExtensions.CanRouteLeft(routeRow);
            routeRow.CanEmptyRoute = routeRow.CanRouteEmpty();

            // message
            routeRow.Message = segment.TryGetMessage(index);

                // if the source is connected
                if (routeRow.SourceBus != 0)
                {
                    // try and up date the right
                    if (routeRow.ColumnNumber >= routeRow.SourceBus)
                    {
                        routeRow.IsRouteRight = true;
                    }

                    // try and up date the left
                    else if (routeRow.ColumnNumber < routeRow.SourceBus && routeRow.ColumnNumber == routeRow.SourceBus - 1)
                    {
                        routeRow.IsRouteLeft = true;
                    }
                }

            return routeRow;
        }

        public static bool CanRouteEdit(this RouteRowViewModel viewModel)
        {
            if (viewModel == null || viewModel.DataParent == null)
            {
                return false;
            }
            var chassis = viewModel.DataParent.Parent;
            if (chassis == null)
            {
                return false;
            }

            var leftDefault = chassis.IsReservedByDefault(viewModel.ColumnNumber - 1, viewModel.TriggerLine);
            var rightDefault = chassis.IsReservedByDefault(viewModel.ColumnNumber, viewModel.TriggerLine);

            return leftDefault || rightDefault;
        }
        public static bool CanRouteLeft(this RouteRowViewModel viewModel)
        {
            if (viewModel == null || viewModel.DataParent == null)
            {
                return false;
            }
            var chassis = viewModel.DataParent.Parent;
            if (chassis == null)
            {
                return false;
            }

            var leftReserved = chassis.IsReservedByOthers(viewModel.ColumnNumber - 1, viewModel.TriggerLine);
            var leftDefault = chassis.IsReservedByDefault(viewModel.ColumnNumber - 1, viewModel.TriggerLine);

            return !leftReserved && leftDefault;
        }
        public static bool CanRouteRight(this RouteRowViewModel viewModel)
        {
            if (viewModel == null || viewModel.DataParent == null)
            {
                return false;
            }
            var chassis = viewModel.DataParent.Parent;
            if (chassis == null)
            {
                return false;
            }

            var rightReserved = chassis.IsReservedByOthers(viewModel.ColumnNumber, viewModel.TriggerLine);
            var rightDefault = chassis.IsReservedByDefault(viewModel.ColumnNumber, viewModel.TriggerLine);

            return !rightReserved && rightDefault;
        }
        public static bool CanRouteEmpty(this RouteRowViewModel viewModel)
        {
            return TriggerConvertExtensions.CanRouteLeft(viewModel) || TriggerConvertExtensions.CanRouteRight(viewModel);
        }
    }
}
