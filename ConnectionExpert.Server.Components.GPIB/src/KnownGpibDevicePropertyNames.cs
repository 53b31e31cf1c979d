namespace ConnectionExpert.Server.Components.GPIB
{
    /// <summary>
    /// This class relates high level GPIB device element (ModelDeviceGpib) to their properties' name.
    /// </summary>
    public sealed class KnownGpibDevicePropertyNames
    {
        public const string PrimaryAddress = "PrimaryAddress";
        public const string SecondaryAddress = "SecondaryAddress";
        public const string OpenSessionCount = "OpenSessionCount";
        public const string IdnFailCount = "IdnFailCount";
        public const string LastKnownParentVisaName = "LastKnownParentVisaName";
        public const string LastKnownParentSiclInterfaceId = "LastKnownParentSiclInterfaceId";
    }
}
