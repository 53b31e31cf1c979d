namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using Connectivity.Common;
    using Connectivity.Presentation;
    using ConnectionExpert.Client.Framework;
    using ConnectionExpert.Client.InstrumentShared;

    /// <summary>
    /// The command descriptor extensions.
    /// </summary>
    public static class CommandDescriptorExtensions
    {
        /// <summary>
        /// Updates the descriptor status.
        /// </summary>
        /// <param name="descriptor">The descriptor.</param>
        /// <param name="intfc">The intfc.</param>
        public static void UpdateDescriptorStatus(this CommandDescriptor descriptor, InterfaceViewModel intfc)
        {
            if (descriptor.Name == "Instrs_InterfaceAddInstrument")
            {
                UpdateCanAddInstrumentStatus(intfc, descriptor);
            }
            else if (descriptor.Name == "Instrs_RemoveInterface")
            {
                UpdateCanRemoveStatus(intfc, descriptor);
            }
            else if (descriptor.Name == "Instrs_EditInterface")
            {
                UpdateCanEditStatus(intfc, descriptor);
            }
        }

        /// <summary>
        /// Updates the can edit status.
        /// </summary>
        /// <param name="intfc">The intfc.</param>
        /// <param name="commandDescriptor">The command descriptor.</param>
        private static void UpdateCanEditStatus(InterfaceViewModel intfc, CommandDescriptor commandDescriptor)
        {
            var menuStatusService = ServiceLocator.Current.GetService<IMenuStatusService>();

            if (null != menuStatusService)
            {
                var result = menuStatusService.CanEdit(intfc);
                commandDescriptor.IsEnabled = result.IsEnabled;
                commandDescriptor.IsVisible = result.IsVisible;
            }
        }

        /// <summary>
        /// Updates the can add instrument status.
        /// </summary>
        /// <param name="intfc">The intfc.</param>
        /// <param name="commandDescriptor">The command descriptor.</param>
        private static void UpdateCanAddInstrumentStatus(InterfaceViewModel intfc, CommandDescriptor commandDescriptor)
        {
            var menuStatusService = ServiceLocator.Current.GetService<IMenuStatusService>();

            if (null != menuStatusService)
            {
                var result = menuStatusService.CanAddInstruments(intfc);
                commandDescriptor.IsEnabled = result.IsEnabled;
                commandDescriptor.IsVisible = result.IsVisible;
            }
        }

        /// <summary>
        /// Updates the can remove status.
        /// </summary>
        /// <param name="intfc">The intfc.</param>
        /// <param name="commandDescriptor">The command descriptor.</param>
        private static void UpdateCanRemoveStatus(InterfaceViewModel intfc, CommandDescriptor commandDescriptor)
        {
            var menuStatusService = ServiceLocator.Current.GetService<IMenuStatusService>();

            if (null != menuStatusService)
            {
                var result = menuStatusService.CanRemove(intfc);
                commandDescriptor.IsEnabled = result.IsEnabled;
                commandDescriptor.IsVisible = result.IsVisible;
            }
        }

        /// <summary>
        /// Updates the menu command descriptor when instrument is updated.
        /// </summary>
        /// <param name="descriptor">The descriptor.</param>
        /// <param name="instrument">The instrument.</param>
        public static void UpdateDescriptorStatus(this CommandDescriptor descriptor, InstrumentViewModel instrument)
        {
            if (descriptor.Name == "EditInstrument")
            {
                UpdateCanEditStatus(instrument, descriptor);
            }
            else if (descriptor.Name == "RemoteInstrument")
            {
                UpdateCanRemoveStatus(instrument, descriptor);
            }
            else if (descriptor.Name == "SendVerifyCommand")
            {
                UpdateCanSendVerifyStatus(instrument, descriptor);
            }
            else if (descriptor.Name == "OpenSfpApp")
            {
                UpdateCanSfpStatus(instrument, descriptor);
            }
        }

        /// <summary>
        /// Updates the can edit status.
        /// </summary>
        /// <param name="instrument">The intfc.</param>
        /// <param name="commandDescriptor">The command descriptor.</param>
        private static void UpdateCanEditStatus(InstrumentViewModel instrument, CommandDescriptor commandDescriptor)
        {
            var menuStatusService = ServiceLocator.Current.GetService<IMenuStatusService>();

            if (null != menuStatusService)
            {
                var result = menuStatusService.CanEdit(instrument);
                commandDescriptor.IsEnabled = result.IsEnabled;
                commandDescriptor.IsVisible = result.IsVisible;
            }
        }

        /// <summary>
        /// Updates the can remove status.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <param name="commandDescriptor">The command descriptor.</param>
        private static void UpdateCanRemoveStatus(InstrumentViewModel instrument, CommandDescriptor commandDescriptor)
        {
            var menuStatusService = ServiceLocator.Current.GetService<IMenuStatusService>();

            if (null != menuStatusService)
            {
                var result = menuStatusService.CanRemove(instrument);
                commandDescriptor.IsEnabled = result.IsEnabled;
                commandDescriptor.IsVisible = result.IsVisible;
            }
        }

        /// <summary>
        /// Updates the can send verify status.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <param name="commandDescriptor">The command descriptor.</param>
        private static void UpdateCanSendVerifyStatus(InstrumentViewModel instrument, CommandDescriptor commandDescriptor)
        {
            var menuStatusService = ServiceLocator.Current.GetService<IMenuStatusService>();

            if (null != menuStatusService)
            {
                var result = menuStatusService.CanOpenInteractiveIo(instrument);
                commandDescriptor.IsEnabled = result.IsEnabled;
                commandDescriptor.IsVisible = result.IsVisible;
            }
        }

        /// <summary>
        /// Updates the can open SFP status.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <param name="commandDescriptor">The command descriptor.</param>
        private static void UpdateCanSfpStatus(InstrumentViewModel instrument, CommandDescriptor commandDescriptor)
        {
            var menuStatusService = ServiceLocator.Current.GetService<IMenuStatusService>();

            if (null != menuStatusService)
            {
                var result = menuStatusService.CanOpenSfp(instrument);
                commandDescriptor.IsEnabled = result.IsEnabled;
                commandDescriptor.IsVisible = result.IsVisible;
            }
        }

        /// <summary>
        /// Registers the add instruments command.
        /// </summary>
        /// <param name="commandRepository">The command repository.</param>
        /// <param name="agentId">The agent id.</param>
        /// <param name="commandName">Name of the command.</param>
        /// <exception cref="System.ArgumentNullException">If commandRepository is null.</exception>
        /// <exception cref="System.ArgumentNullException">If agentId is null or empty.</exception>
        /// <exception cref="System.ArgumentNullException">If commandName is null or empty.</exception>
        public static void RegisterAddInstrumentsCommand(this IAddInstrumentMapping commandRepository, string agentId, string commandName)
        {
            if (null == commandRepository)
            {
                throw new ArgumentNullException("commandRepository");
            }

            if (string.IsNullOrEmpty(agentId))
            {
                throw new ArgumentNullException("agentId");
            }

            if (string.IsNullOrEmpty(commandName))
            {
                throw new ArgumentNullException("commandName");
            }

            commandRepository.Register(agentId, commandName);
        }
    }
}
