using System;

namespace ConnectionExpert.Client.InstrumentShared
{
    /// <summary>
    /// Menu status service
    /// </summary>
    public interface IMenuStatusService
    {
        /// <summary>
        ///  Gets if an interface can be edited
        /// </summary>
        /// <param name="intfc">Interface</param>
        /// <returns></returns>
        MenuItemStatusDescriptor CanEdit(InterfaceViewModel intfc);

        /// <summary>
        /// Gets if an interface can be removed
        /// </summary>
        /// <param name="intfc">Interface</param>
        MenuItemStatusDescriptor CanRemove(InterfaceViewModel intfc);

        /// <summary>
        /// Gets if an instrument can be added
        /// </summary>
        /// <param name="intfc">Interface</param>
        MenuItemStatusDescriptor CanAddInstruments(InterfaceViewModel intfc);

        /// <summary>
        /// Gets if an instrument can be edited
        /// </summary>
        /// <param name="instrument">Instrument</param>
        MenuItemStatusDescriptor CanEdit(Framework.InstrumentViewModel instrument);

        /// <summary>
        /// Gets if an instrument can be removed
        /// </summary>
        /// <param name="instrument">Instrument</param>
        MenuItemStatusDescriptor CanRemove(Framework.InstrumentViewModel instrument);

        /// <summary>
        /// Gets if an instrument can be opened in interactive IO
        /// </summary>
        /// <param name="instrument">Instrument</param>
        MenuItemStatusDescriptor CanOpenInteractiveIo(Framework.InstrumentViewModel instrument);

        /// <summary>
        /// Gets if an instrument can be opened in SFP
        /// </summary>
        /// <param name="instrument">Instrument</param>
        MenuItemStatusDescriptor CanOpenSfp(Framework.InstrumentViewModel instrument);

        /// <summary>
        /// Registers a function to determine if an interface can be edited
        /// </summary>
        /// <param name="agentId">Agent identifier</param>
        /// <param name="canEditFunc">Function to determine if interface can be edited</param>
        IMenuStatusService RegisterEditInterfaceFunc(string agentId, Func<InterfaceViewModel, MenuItemStatusDescriptor> canEditFunc);

        /// <summary>
        /// Registers a function to determine if an interface can be removed
        /// </summary>
        /// <param name="agentId">Agent identifier</param>
        /// <param name="canRemoveFunc">Function to determine if interface can be removed</param>
        IMenuStatusService RegisterRemoveInterfaceFunc(string agentId, Func<InterfaceViewModel, MenuItemStatusDescriptor> canRemoveFunc);

        /// <summary>
        /// Registers a function to determine if an instrument can be added to awineterface
        /// </summary>
        /// <param name="agentId">Agent identifier</param>
        /// <param name="canAddInstrumentsFunc">Function to determine if instrument can be added</param>
        IMenuStatusService RegisterAddInstrumentsFunc(string agentId, Func<InterfaceViewModel, MenuItemStatusDescriptor> canAddInstrumentsFunc);

        /// <summary>
        /// Registers a function to determine if an instrument can be edited
        /// </summary>
        /// <param name="agentId">Agent identifier</param>
        /// <param name="canEditInstrumenFunc">Function to determine if instrument can be edited</param>
        IMenuStatusService RegisterEditInstrumentFunc(string agentId, Func<Framework.InstrumentViewModel, MenuItemStatusDescriptor> canEditInstrumenFunc);

        /// <summary>
        /// Registers a function to determine if an instrument can be removed
        /// </summary>
        /// <param name="agentId">Agent identifier</param>
        /// <param name="canRemoveInstrumentFunc">Function to determine if instrument can be removed</param>
        IMenuStatusService RegisterRemoveInstrumentFunc(string agentId, Func<Framework.InstrumentViewModel, MenuItemStatusDescriptor> canRemoveInstrumentFunc);

        /// <summary>
        /// Registers a function to determine if an instrument can be opened in interactive IO
        /// </summary>
        /// <param name="agentId">Agent identifier</param>
        /// <param name="openInteractiveIoFunc">Function to determine if instrument can be onpened in interactive IO</param>
        IMenuStatusService RegisterOpenInteractiveIoFunc(string agentId, Func<Framework.InstrumentViewModel, MenuItemStatusDescriptor> openInteractiveIoFunc);

        /// <summary>
        /// Registers a function to determine if an instrument can be opened in SFP
        /// </summary>
        /// <param name="agentId">Agent identifier</param>
        /// <param name="sfpFunc">Function to determine if instrument can be opened in SFP</param>
        IMenuStatusService RegisterSpfFunc(string agentId, Func<Framework.InstrumentViewModel, MenuItemStatusDescriptor> sfpFunc);
    }
}
