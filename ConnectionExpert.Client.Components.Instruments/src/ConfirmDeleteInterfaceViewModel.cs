using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Microsoft.Practices.Prism.PubSubEvents;
using Connectivity.Presentation;
using Connectivity.Common;

namespace ConnectionExpert.Client.Components.Instruments
{
	public partial class ConfirmDeleteInterfaceViewModel : InstrumentEditViewModel
	{
		#region Private Data
		private readonly InterfaceViewModel mIntfc;
		private readonly IAliasRepository mAliasRepository;
		private readonly IApiService mApiService;
		private readonly IEventAggregator mEventAggregator;
		private string mConfirmMessage = string.Empty;
		private readonly string mTipMessage;

		#endregion //Private Data

		#region Constructor

		/// <summary>
		/// Constructor Takes intfc as parameter
		/// </summary>
		/// <param name="intfc">intfc provides the parent instances for delete operation. Instances associated with
		/// the deleted interfaces will be removed accordingly that configure those instances with the interfaces</param>
		public ConfirmDeleteInterfaceViewModel( IServiceProvider serviceProvider, InterfaceViewModel intfc)
			: base(serviceProvider)
		{
			mIntfc = intfc;
			mEventAggregator = ServiceProvider.GetService<IEventAggregator>();
			mAliasRepository = ServiceProvider.GetService<IAliasRepository>();
			mApiService = ServiceProvider.GetService<IApiService>();

			ConfirmMessage = GenerateConfirmMessage();
			var resourceSvc = serviceProvider.GetService<IResourceProvider>();
			mTipMessage = resourceSvc.GetString("LabelMessageConfirmDeleteInterface");
			Header = resourceSvc.GetString("LabelRemove");
		}
	
		#endregion //Constructor

		#region Properties

		/// <summary>
		/// Return the confirmation message string
		/// </summary>
		public string ConfirmMessage
		{
			get { return mConfirmMessage; }
			set
			{
				if (mConfirmMessage != value)
				{
					mConfirmMessage = value;
					OnPropertyChanged("ConfirmMessage");
				}
			}
		}

		/// <summary>
		/// Return the notification message
		/// </summary>
		public string TipMessage 
		{
			get { return mTipMessage; }
		}

		#endregion //Properties

		#region Method

		/// <summary>
		/// Accept the deletion of an Interface
		/// The interface and the Instruments in the list will be deleted
		/// </summary>
		public async override void Accept(DialogCompletedEventArgs args)
		{
			base.Accept(args);
			if (mIntfc.CanBeDeleted())
			{
				ShowBusyIndicator();

				if (mIntfc.Instruments.Count > 0)
				{
					await DeleteInstruments();
				}

				var session = await ApiService.DeleteConnection(mIntfc.PersistentId);
				bool emptySession = session.Status == "Empty";

				if (!emptySession)
				{
					await ApiService.WaitSessionFinished(session, s => UpdateBusyIndicatorStatus(s?.Status));
				}

				HideBusyIndicator();

				if (!emptySession)
				{
					mEventAggregator.GetEvent<InterfaceDeletedEvent>().Publish(mIntfc);
				}
			}
		}

		/// <summary>
		/// Delete the aliases of the given addresses one after another
		/// </summary>
		private async Task DeleteAliases(RawAddressModel[] deletingAddresses)
		{
			List<RawAliasModel> deletingAliases = new List<RawAliasModel>();

			foreach (var address in deletingAddresses)
			{
				var aliases = mAliasRepository.GetAliases(address.VisaAddress);
				deletingAliases.AddRange(aliases);
			}

			foreach (var deletingAlias in deletingAliases)
			{
				await mApiService.DeleteAliasAsync(deletingAlias);
				mAliasRepository.Remove(new[] { deletingAlias });
			}
		}

		/// <summary>
		/// Delete instruments in batch
		/// </summary>
		private async Task DeleteInstruments()
		{
			var sessionList = new List<OperationSession>();
			var addresses = mIntfc.Instruments.SelectMany(i => i.Addresses).ToArray();
			Monitor.Enter(addresses);
			foreach (var address in addresses)
			{
				var session = await ApiService.DeleteConnection(address.PersistentId);
				sessionList.Add(session);
			}
			Monitor.Exit(addresses);

			await ApiService.WaitSessionsFinished(sessionList, s => UpdateBusyIndicatorStatus(s?.Status));

			// delete aliases
			await DeleteAliases(addresses);
		}

		/// <summary>
		/// Generate the string to display in the confirmation message
		/// </summary>
		private string GenerateConfirmMessage()
		{
			var builder = new StringBuilder();
			builder.Append(mIntfc.VisaAddress);
			return builder.ToString();
		}

		#endregion //Methods
	}
}
