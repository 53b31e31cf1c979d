using System;
using System.Diagnostics.CodeAnalysis;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    ///     Defines methods for retrieving per-agent tooltips for instruments.
    /// </summary>
    public interface ITooltipService
    {
        /// <summary>
        ///     Registers a tooltip creation delegate for an agent.
        /// </summary>
        /// <param name="agentName">Name of the agent to provide a tooltip for.</param>
        /// <param name="tooltipCreator">A delegate for providing tooltips with interface view model parameters.</param>
        /// <returns>The tooltip service.</returns>
        ITooltipService Register(string agentName, Func<InterfaceViewModel, string> tooltipCreator);

        /// <summary>
        ///     Registers a tooltip creation delegate for an agent.
        /// </summary>
        /// <param name="agentName">Name of the agent to provide a tooltip for.</param>
        /// <param name="tooltipCreator">A delegate for providing tooltips with instrument view model parameters.</param>
        /// <returns>The tooltip service.</returns>
        ITooltipService Register(string agentName, Func<InstrumentViewModel, string> tooltipCreator);

        /// <summary>
        ///     Gets a tooltip for an interface view model using callbacks registered with <see cref="Register(string, Func{InterfaceViewModel,string})" />.
        /// </summary>
        /// <param name="intfc">The interface.</param>
        /// <returns>A tooltip for the interface or <see langword="null" /> if no matching agent name has been registered or the tooltip callback returns <see langword="null" />.</returns>
        string GetTooltip(InterfaceViewModel intfc);

        /// <summary>
        ///     Gets a tooltip for an instrument view model using callbacks registered with <see cref="Register(string, Func{InstrumentViewModel,string})" />.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <returns>A tooltip for the instrument or <see langword="null" /> if no matching agent name has been registered or the tooltip callback returns <see langword="null" />.</returns>
        string GetTooltip(InstrumentViewModel instrument);
    }
}
