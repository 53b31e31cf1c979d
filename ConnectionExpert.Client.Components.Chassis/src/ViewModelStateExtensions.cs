/*
 * Lookup and route-checking helpers over the chassis layout. Columns are found by type and by a
 * name equal to their number, and rows by Index. UpdateRoute uses these lookups to decide which
 * directions a route cell may take and whether it is enabled.
 */
using System.Linq;

namespace ConnectionExpert.Client.Components.Chassis
{
    public static class ViewModelStateExtensions
    {
        public static T TryGetColumn<T>(this IChassisTriggerManager manager, string name) where T : TriggerColumnViewModel
        {
            if (manager == null) return null;

            return manager.Columns.FirstOrDefault(x => x is T && x.Name == name) as T;
        }

        public static T TryGetRow<T>(this TriggerColumnViewModel column, int rowIndex) where T : TriggerRowViewModel
        {
            if (column == null) return null;

            // Only the first row with the index is considered. If that row is not a T, the result
            // is null even when a later row would match.
            return column.Rows.FirstOrDefault(x => x.Index == rowIndex) as T;
        }

        public static ReservationRowViewModel GetReservation(this TriggerColumnViewModel column, int columnIndex, int rowIndex)
        {
            ReservationRowViewModel model = null;

            if (column == null || column.Parent == null) return model;

            // Columns are named by their number, so segment 3 is looked up by the name "3".
            SegmentColumnViewModel segmentColumn = column.Parent.TryGetColumn<SegmentColumnViewModel>(columnIndex.ToString());
            if (segmentColumn == null) return model;

            model = segmentColumn.TryGetRow<ReservationRowViewModel>(rowIndex);

            return model;
        }

        public static RouteRowViewModel GetRoute(this TriggerColumnViewModel column, int columnIndex, int rowIndex)
        {
            RouteRowViewModel model = null;

            if (column == null || column.Parent == null) return model;

            RouteColumnViewModel routeColumn = column.Parent.TryGetColumn<RouteColumnViewModel>(columnIndex.ToString());
            if (routeColumn == null) return model;

            model = routeColumn.TryGetRow<RouteRowViewModel>(rowIndex);

            return model;
        }

        public static void UpdateRoute(this TriggerColumnViewModel column, RouteRowViewModel route)
        {
            // A route in column N sits between segment N on its left and segment N + 1 on its
            // right, and its neighbours are routes N − 1 and N + 1. For example, route 2 reads
            // segments 2 and 3 and routes 1 and 3.
            var leftReservation = column.GetReservation(route.ColumnNumber, route.TriggerLine);
            var rightReservation = column.GetReservation(route.ColumnNumber + 1, route.TriggerLine);
            var leftRoute = column.GetRoute(route.ColumnNumber - 1, route.TriggerLine);
            var rightRoute = column.GetRoute(route.ColumnNumber + 1, route.TriggerLine);

            route.IsLeftReservationDefault = leftReservation != null && leftReservation.IsDefaultReserver;
            route.IsRightReservationDefault = rightReservation != null && rightReservation.IsDefaultReserver;

            // A direction is allowed only if the reservation on that side is ours and the route
            // does not already run to another owner's reservation on the other side. For example,
            // with the left reservation ours, the right one held elsewhere and IsRouteRight set,
            // CanRouteLeft is false.
            route.CanRouteLeft = (leftReservation != null && leftReservation.IsDefaultReserver) && (!route.IsRouteRight || route.IsRightReservationDefault);
            route.CanRouteRight =  (rightReservation != null && rightReservation.IsDefaultReserver) && (!route.IsRouteLeft || route.IsLeftReservationDefault);

            route.CanEmptyRoute = (route.IsRouteRight && route.IsRightReservationDefault) || (route.IsRouteLeft && route.IsLeftReservationDefault);

            bool is_routable = route.CanRouteLeft || route.CanRouteRight;

            // Update left route
            if (!route.CanRouteLeft && route.IsRouteLeft && leftReservation != null && leftReservation.IsDefaultReserver)
            {
                route.IsRouteLeft = false;
            }

            // Update right route
            if (!route.CanRouteRight && route.IsRouteRight && rightReservation != null && rightReservation.IsDefaultReserver)
            {
                route.IsRouteRight = false;
            }
            
            route.IsEnable = is_routable;

            // Check if right route is occupied, disable if not the same
            if (rightRoute != null)
            {
                if (rightRoute.IsRouteLeft)
                {
                    route.CanRouteRight = false;
                    if (!route.IsLeftReservationDefault)
                    {
                        route.IsEnable = false;
                    }
                }
                else 
                {
                    route.IsEnable = route.IsLeftReservationDefault && route.IsRightReservationDefault;
                }

            }

            // Check if left route is occupied, disable if not the same
            if (leftRoute != null)
            {
                if (leftRoute.IsRouteRight)
                {
                    route.CanRouteLeft = false;
                    if (!route.IsRightReservationDefault)
                    {
                        route.IsEnable = false;
                    }
                }
                else 
                {
                    route.IsEnable = route.IsLeftReservationDefault && route.IsRightReservationDefault;
                }
            }
        }
    }
}
