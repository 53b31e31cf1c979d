/*
 * Defines the result codes and action kinds used for trigger management. One set of codes follows
 * a signed numeric convention, and the other set is a plain list that gives more detail about
 * failures.
 */
using ConnectionExpert.Server.Components.PXI.Chassis;

namespace ConnectionExpert.Server.Components.PXI
{
#pragma warning disable T0072 // Duplicate enum codes should be avoided
    public enum TriggerManagerAPIErrorCode
    {
        /// <summary>
        /// Signed convention: a positive value is a warning, zero is success, and negative values
        /// are specific errors.
        /// </summary>
        PXISA_WarningGeneric = 1,
        PXISA_Success = 0,
        PXISA_ErrorGeneric = -1,
        PXISA_ErrorUnsupported = -2,
        PXISA_ErrorInvalidParameter = -3,
        PXISA_ErrorLineNotReserved = -4,
        PXISA_ErrorLineAlreadyReserved = -5,
        PXISA_ErrorConflictingRoute = -6,
        PXISA_ErrorInvalidClient = -7,
        PXISA_ErrorDisconnected = -8,
    };
#pragma warning restore T0072 // Duplicate enum codes should be avoided

    /// <summary>
    /// Members take implicit values 0 to 3 in the order listed, so reordering them changes their
    /// numbers.
    /// </summary>
    public enum TriggerActionID
    {
        SetAll,
        SetRoute,
        ClearAll,
        ClearRoute,
    };

    /// <summary>
    /// Values are implicit and start at 0 for Success, so inserting a member renumbers every member
    /// after it.
    /// </summary>
    public enum TriggerManagerWrapperErrorCode
    {
        Success,
        GenericWarning,
        ErrorGeneric,
        ErrorInvalidTriggerData,
        ErrorReadStaticDataFromFile,
        ErrorSaveStaticDataToFile,
        ErrorStaticTriggerDataFileNotAvailable,
        ErrorNoChange,
        ErrorNoRsrvChange,
        ErrorKCETriggerManagerDataNotSet,
        ErrorReadDataFromTriggerManager,
        ErrorSaveDataToTriggerManager,
        /// <summary>
        /// The members with a suffix narrow a failed save down to the reason reported, such as a
        /// line already reserved, an invalid client, a conflicting route, a line not reserved, or
        /// routing not supported.
        /// </summary>
        ErrorSaveDataToTriggerManager_LineAlreadyReserved,
        ErrorSaveDataToTriggerManager_InvalidClient,
        ErrorSaveDataToTriggerManager_ConflictingRoute,
        ErrorSaveRoutingToTriggerManager_LineNotReserved,
        ErrorSaveReservationToTriggerManager_LineNotReserved,
        ErrorSaveRoutingToTriggerManager_RoutingNotSupported,
        ErrorInvalidParameter,
        ErrorOpenChassis,
        ErrorLoadTriggerManager,
        ErrorChassisDisconnected,
        ErrorConflictStaticData
    };

}
