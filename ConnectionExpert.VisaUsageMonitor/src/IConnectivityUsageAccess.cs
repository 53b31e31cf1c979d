/*
 * Declares the three VISA usage kinds, each stored in its own table, and the read and delete
 * contract that the SQLite accessor implements.
 */
using System;
using System.Collections.Generic;

namespace ConnectionExpert.VisaUsageMonitor
{
    internal enum ConnectivityUsageType
    {
        VISANET,
        VISACOM,
        VISAC,
    }

    internal interface IConnectivityUsageAccess
    {
        List<ConnectivityUsageModel> GetConnectivityUsage(ConnectivityUsageType type, DateTime startTime, DateTime endTime);

        int DeleteConnectivityUsage(ConnectivityUsageType type, DateTime startTime, DateTime endTime);
    }
}
