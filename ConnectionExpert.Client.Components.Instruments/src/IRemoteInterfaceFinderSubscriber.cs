namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Provides interface for working with remote interface finder.
    /// </summary>
    public interface IRemoteInterfaceFinderSubscriber
    {
        /// <summary>
        /// Begins the search remote interfaces.
        /// </summary>
        void BeginSearchRemoteInterfaces();

        /// <summary>
        /// Ends the search remote interfaces.
        /// </summary>
        void EndSearchRemoteInterfaces();
    }
}
