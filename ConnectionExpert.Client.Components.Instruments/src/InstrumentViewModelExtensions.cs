/*
 * Extension methods that keep instrument and interface view models in step with the backend API
 * and the UI. They fill in icon paths, friendly addresses, headers, tooltips, aliases and menu
 * state, and they drive refresh sessions. A refresh marks the interface and each instrument as
 * "Refreshing", starts a session through IApiService, waits for it with WaitSessionFinished under
 * a millisecond timeout, and then recomputes status. To open an instrument's web UI, the host or
 * IP is turned into a canonical URL, the HTTPS form is probed with a HEAD request whose
 * certificate callback may ask the user to trust the host, and the chosen URL is opened in a
 * separate process. Services come either from an IServiceProvider argument or from
 * ServiceLocator.Current.
 */
namespace ConnectionExpert.Client.Components.Instruments
{
	using System;
	using System.Net;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows;

	using ConnectionExpert.Client.Framework;
	using ConnectionExpert.Client.InstrumentShared;
	using ConnectionExpert.Client.Presentation;

	using Connectivity.Common;
	using Connectivity.Presentation;

	using ConnectionExpert.DataContracts;

	using Microsoft.Practices.Prism.PubSubEvents;

	/// <summary>
	/// Provides common extension methods for classes which implement IInstrumentViewModel.
	/// </summary>
	public static class InstrumentViewModelExtensions
	{
		/// <summary>
		/// Specifies the default path to this instrument.
		/// </summary>
		public const string DefaultInstrumentIconPath = "DefaultInstrumentIcon";

		#region Instruments
		/// <summary>
		/// Updates the icon path.
		/// </summary>
		/// <param name="vm">The view model.</param>
		/// <returns>The view model itself.</returns>
		/// <exception cref="System.ArgumentNullException">vm</exception>
		public static InstrumentViewModel UpdateIconPath(this InstrumentViewModel vm)
		{
			if (vm == null)
			{
				throw new ArgumentNullException("vm");
			}

			// Only a null or empty path is replaced with the default icon key, so calling this
			// again keeps an existing path. The vm is returned so calls can be chained.
			if (string.IsNullOrEmpty(vm.IconPath))
			{
				vm.IconPath = DefaultInstrumentIconPath;
			}

			return vm;
		}

		/// <summary>
		/// Looks up instrument information by the Model string and copies the image URL, product
		/// page and class onto the raw model. Nothing changes when Model is empty or the service
		/// returns null.
		/// </summary>
		public static async Task UpdateIconPathAsync(this RawInstrumentModel instrument, IApiService service)
		{
			if (instrument == null)
			{
				throw new ArgumentNullException("instrument");
			}

			if (service == null)
			{
				throw new ArgumentNullException("service");
			}

			if (!string.IsNullOrEmpty(instrument.Model))
			{
				var instrumentInfo = await service.GetInstrumentInformationAsync(instrument.Model);

				if (instrumentInfo != null)
				{
					// An empty image URL from the service falls back to the same default icon key
					// that UpdateIconPath uses.
					instrument.FullImageUrl = string.IsNullOrEmpty(instrumentInfo.FullImageUrl) ?
						InstrumentViewModelExtensions.DefaultInstrumentIconPath : instrumentInfo.FullImageUrl;
					instrument.WebPageUrl = instrumentInfo.ProductPageUrl;
					instrument.InstrumentType = instrumentInfo.Class;
				}
			}
		}
		#endregion Instruments

		#region Name updaters

		/// <summary>
		/// Sets FriendlyAddress. Non-PXI instruments get the translated favorite address, or the
		/// first address. A PXI instrument merged into a chassis gets the backplane VISA address,
		/// or an empty string if it has none. Other PXI instruments get a translation of their
		/// first BDF or IBDF address, with agnFriendlyText as the fallback. When any address
		/// mentions "chassis", that text is replaced by a chassis and slot description.
		/// </summary>
		public static InstrumentViewModel UpdateFriendlyName(this InstrumentViewModel vm,
			IAgentDeviceTranslation translation, VisaOptionModel visaOptions)
		{
			if (vm == null)
			{
				throw new ArgumentNullException("vm");
			}

			if (translation == null)
			{
				throw new ArgumentNullException("translation");
			}

			// With no addresses, FriendlyAddress is left exactly as it was.
			if (!vm.Addresses.Any())
			{
				return vm;
			}

			// This is deferred so that UpdateFormat runs only on branches that need the translated
			// favorite. It also means formats are refreshed before the favorite is picked and
			// translated.
			Func<string> agnFriendlyText = () =>
			{
				vm.Addresses.ForEach(x => x.UpdateFormat());
				var fav = vm.Addresses.Where(a => a.FavoriteConnection).FirstOrDefault();
				if (fav == null)
				{
					fav = vm.Addresses.FirstOrDefault();
				}

				return translation.GetFriendlyName(vm.AgentName, fav);
			};

			string func = string.Empty;
			if (vm.IsPxi)
			{
				if (vm.IsMergeToChassis())
				{
					if (vm.Addresses.Any(x => x.VisaAddress.ToLower().Contains("backplane")))
					{
						// Single throws if more than one address contains "backplane". The Any
						// check above covers the case where none does.
						func = vm.Addresses.Single(x => x.VisaAddress.ToLower().Contains("backplane")).VisaAddress;
					}
				}
				else
				{
					if (vm.Addresses.All(x => !x.IsBDFFormat && !x.IsCSFFormat && !x.IsIBDFFormat))
					{
						func = agnFriendlyText();
					}

					// A UseLegacyPxiFormat value of exactly 1 selects the first IBDF address, and
					// any other value selects the first BDF address. When no address matches, null
					// is passed to GetFriendlyName.
					if (visaOptions.UseLegacyPxiFormat != 1)
					{
						func = translation.GetFriendlyName(vm.AgentName, vm.Addresses.FirstOrDefault(x => x.IsBDFFormat));
					}
					else
					{
						func = translation.GetFriendlyName(vm.AgentName, vm.Addresses.FirstOrDefault(x => x.IsIBDFFormat));
					}

					if (string.IsNullOrEmpty(func))
					{
						func = agnFriendlyText();
					}

					// IndexOf must be greater than 0, so "chassis" at the very start of an address
					// does not count as a match.
					if (vm.Addresses.Any(x => x.VisaAddress.IndexOf("chassis", StringComparison.InvariantCultureIgnoreCase) > 0))
					{
						// For example, ChassisNumber 2 in a single slot 5 gives "Chassis: 2, Slot:
						// 5". With ChassisNumber 0 the chassis part is skipped and the text starts
						// with ", Slot: 5".
						StringBuilder builder = new StringBuilder();
						if (vm.ChassisNumber > 0)
						{
							builder.Append(string.Format("Chassis: {0}", vm.ChassisNumber));
						}

						if (vm.MultixInfo.IsMultiSlotsOccupied)
						{
							builder.Append(string.Format(", Slots: {0}", vm.MultixInfo.OccupiedSlotList));
						}
						else
						{
							builder.Append(string.Format(", Slot: {0}", vm.SlotNumber));
						}

						func = builder.ToString();
					}
				}
			}
			else
			{
				func = agnFriendlyText();
			}

			vm.FriendlyAddress = func;

			return vm;
		}
		#endregion Name updaters

		#region Header updaters
		/// <summary>
		/// Rebuilds both the full and the compact header, and returns the vm for chaining.
		/// </summary>
		public static InstrumentViewModel UpdateHeaders(this InstrumentViewModel vm)
		{
			if (vm == null)
			{
				throw new ArgumentNullException("vm");
			}

			vm.UpdateHeader();
			vm.UpdateCompactHeader();

			return vm;
		}
		#endregion Header updaters

		#region Description updaters
		/// <summary>
		/// Description is replaced with whatever the tooltip service produces for this vm.
		/// </summary>
		public static InstrumentViewModel UpdateTooltip(this InstrumentViewModel vm, ITooltipService tooltipSvr)
		{
			if (vm == null)
			{
				throw new ArgumentNullException("vm");
			}

			if (tooltipSvr == null)
			{
				throw new ArgumentNullException("tooltipSvr");
			}

			var tooltip = tooltipSvr.GetTooltip(vm);
			vm.Description = tooltip;

			return vm;
		}
		#endregion Description updaters

		#region Properties
		/// <summary>
		/// Returns true when at least one address is a favorite connection, and false when there
		/// are no addresses. Every address is visited even after a match is found.
		/// </summary>
		public static bool IsFavorite(this InstrumentViewModel vm)
		{
			if (vm == null)
			{
				throw new ArgumentNullException("vm");
			}

			bool isFavorite = false;
			vm.Addresses.ForEach(a => isFavorite |= a.FavoriteConnection);

			return isFavorite;
		}
		#endregion Properties

		/// <summary>
		/// Shows the view model in a close-only dialog titled with its own Title. Completion does
		/// nothing and closing is always allowed. Only maximum sizes are set, 680 by 320 by
		/// default.
		/// </summary>
		public static void ShowInDialog(this UtilityNotInstalledViewModel viewModel, double width = 680, double height = 320)
		{
			if (viewModel == null)
			{
				throw new ArgumentNullException("viewModel");
			}

			var dialogVisualizer = viewModel.ServiceProvider.GetService<IDialogVisualizer>();
			var resourceProvider = viewModel.ServiceProvider.GetService<IResourceProvider>();
			var dialogViewModel = DialogViewModel.ForCloseDialog(
				viewModel,
				viewModel.Title,
				resourceProvider.GetString("LabelClosing"),
				(DialogCompletedEventArgs arg) => { },
				() => true);

			dialogVisualizer.ShowDialog(dialogViewModel,
				(object obj) =>
				{
					// The sizing callback receives the window as an object, and a host that is not
					// a Window is left untouched.
					Window win = obj as Window;
					if (win != null)
					{
						win.MaxHeight = height;
						win.MaxWidth = width;

						// Centering is hooked to ContentRendered, so it happens after the content
						// has been rendered rather than while the window is being configured.
						win.ContentRendered += (sender, e) =>
						{
							((Window)sender).Center();

						};
					}
				});
		}

		/// <summary>
		/// Same flow as the overload above, but the title comes from the LabelTitleEmptyInterface
		/// resource. Minimum and maximum sizes are equal, so the window is fixed at width by
		/// height, 480 by 320 by default.
		/// </summary>
		public static void ShowInDialog(this NotificationViewModel viewModel, double width = 480, double height = 320)
		{
			if (viewModel == null)
			{
				throw new ArgumentNullException("viewModel");
			}

			var dialogVisualizer = viewModel.ServiceProvider.GetService<IDialogVisualizer>();
			var resourceProvider = viewModel.ServiceProvider.GetService<IResourceProvider>();
			var dialogViewModel = DialogViewModel.ForCloseDialog(
				viewModel,
				resourceProvider.GetString("LabelTitleEmptyInterface"),
				resourceProvider.GetString("LabelClosing"),
				(DialogCompletedEventArgs arg) => { },
				() => true);

			dialogVisualizer.ShowDialog(dialogViewModel,
				(object obj) =>
				{
					Window win = obj as Window;
					if (win != null)
					{
						win.MinWidth = width;
						win.MinHeight = height;
						win.MaxHeight = height;
						win.MaxWidth = width;

						win.ContentRendered += (sender, e) =>
						{
							((Window)sender).Center();

						};
					}
				});
		}

		/// <summary>
		/// Marks the instrument and its addresses as refreshing, asks the API to refresh the
		/// instrument by its model Id, and waits up to timeout milliseconds for that session. Any
		/// exception from those calls is logged and not rethrown, so UpdateStatus still runs
		/// afterwards.
		/// </summary>
		public static async void Refresh(this InstrumentViewModel instrument, IServiceProvider serviceProvider, int timeout = 15000)
		{
			if (instrument == null)
			{
				throw new ArgumentNullException("instrument");
			}

			if (serviceProvider == null)
			{
				throw new ArgumentNullException("serviceProvider");
			}

			var apiService = serviceProvider.GetService<IApiService>();
			var eventAggregator = serviceProvider.GetService<IEventAggregator>();

			// This is set before the awaited calls, so the refreshing state is visible for the
			// whole wait.
			SetRefreshingStatus(instrument);

			try
			{
				var id = instrument.GetInstrumentModel().Id;
				var sid = await apiService.RefreshInstrumentAsync(id);
				await apiService.WaitSessionFinished(sid, s => { }, CancellationToken.None, timeout, 200);
			}
			catch (Exception ex)
			{
				serviceProvider.GetService<ILoggerFactory>()
					.CreateLogger<InstrumentViewModel>()
					.LogError(string.Format("Error while refreshing instrument. Error is\n{0}", ex.Message));
			}

			instrument.UpdateStatus();
		}

		/// <summary>
		/// Sets both the instrument's WorkStatus and the status text of each of its addresses.
		/// </summary>
		private static void SetRefreshingStatus(this InstrumentViewModel instrument)
		{
			instrument.WorkStatus = WorkStatus.Refreshing;
			instrument.Addresses.ForEach(a => a.UpdateStatus("Refreshing"));
		}

		/// <summary>
		/// Finds the InterfaceViewModel in MyInstrumentListViewModel whose PersistentId matches
		/// this edit model's key, then runs the same sequence as the InterfaceViewModel overload.
		/// If no interface matches, nothing happens.
		/// </summary>
		public static async Task Refresh(this InstrumentEditViewModel intfc, IServiceProvider serviceProvider, int timeout = 15000)
		{
			if (intfc == null)
			{
				throw new ArgumentNullException("intfc");
			}

			if (serviceProvider == null)
			{
				throw new ArgumentNullException("serviceProvider");
			}

			var apiService = serviceProvider.GetService<IApiService>();

			var interfaceKey = intfc.GetModelPersistentId();
			var myInstVm = serviceProvider.GetService<MyInstrumentListViewModel>();
			var vm = myInstVm.Interfaces.Where(i => i.PersistentId == interfaceKey).FirstOrDefault();
			if (vm != null)
			{
				vm.NotifyEmptyInterface(serviceProvider);
				vm.SetInterfaceRefreshingStatus();
				await vm.RefreshAsync(serviceProvider, timeout);
				vm.UpdateToCurrentStatus();
			}
		}

		/// <summary>
		/// The empty-interface message is shown only when the interface has no instruments and has
		/// an agent name. The notify service is resolved by agent name, and when none is registered
		/// the step is skipped silently.
		/// </summary>
		private static void NotifyEmptyInterface(this InterfaceViewModel intfc, IServiceProvider serviceProvider)
		{
			if (intfc.Instruments.Count == 0 && !string.IsNullOrEmpty(intfc.AgentName))
			{
				var notifySvr = serviceProvider.GetService<IInterfaceListNotifyMessageService>(intfc.AgentName);
				if (notifySvr != null)
				{
					var msg = notifySvr.GetEmptyNotifyMessage();

					notifySvr.ShowMessage(msg);
				}
			}
		}

		/// <summary>
		/// The order is: notify if empty, mark as refreshing, refresh and wait, then
		/// UpdateToCurrentStatus. Exceptions from RefreshAsync are not caught here, so
		/// UpdateToCurrentStatus is not reached when the refresh fails.
		/// </summary>
		public static async Task Refresh(this InterfaceViewModel intfc, IServiceProvider serviceProvider, int timeout = 15000)
		{
			if (intfc == null)
			{
				throw new ArgumentNullException("intfc");
			}

			if (serviceProvider == null)
			{
				throw new ArgumentNullException("serviceProvider");
			}

			intfc.NotifyEmptyInterface(serviceProvider);
			intfc.SetInterfaceRefreshingStatus();
			await intfc.RefreshAsync(serviceProvider, timeout);
			intfc.UpdateToCurrentStatus();
		}

		/// <summary>
		/// Refreshes the interface by PersistentId, waits for the session to finish, and then
		/// recomputes the status of each instrument through the private UpdateStatus.
		/// </summary>
		private static async Task RefreshAsync(this InterfaceViewModel intfc, IServiceProvider serviceProvider, int timeout = 15000)
		{
			var apiService = serviceProvider.GetService<IApiService>();

			var intfcKey = intfc.PersistentId;

			var sid = await apiService.RefreshInterfaceAsync(intfcKey);
			await apiService.WaitSessionFinished(sid, s => { }, CancellationToken.None, timeout, 200);
			UpdateStatus(intfc);
		}

		/// <summary>
		/// The interface shows "Refreshing", and each of its instruments and their addresses is
		/// marked through SetRefreshingStatus.
		/// </summary>
		private static void SetInterfaceRefreshingStatus(this InterfaceViewModel intfc)
		{
			intfc.DisplayStatus = "Refreshing";
			intfc.Instruments.ForEach(instrument =>
			{
				SetRefreshingStatus(instrument);
			});
		}

		/// <summary>
		/// Only an interface whose VISA address is "tcpip0", in any letter case, is refused. A null
		/// VisaAddress throws NullReferenceException.
		/// </summary>
		public static bool CanBeDeleted(this InterfaceViewModel intfc)
		{
			if (intfc == null)
			{
				throw new ArgumentNullException("intfc");
			}

			// Are we or are we not MyInstruments.
			return !intfc.VisaAddress.ToLower().Equals("tcpip0");
		}

		/// <summary>
		/// All interfaces are marked as refreshing first, so they show that state together. They
		/// are then refreshed one at a time with the default 15000 ms timeout. An exception from
		/// one interface stops the rest of the loop.
		/// </summary>
		public static async Task Refresh(this IEnumerable<InterfaceViewModel> intfcs, IServiceProvider serviceProvider)
		{
			if (intfcs == null)
			{
				throw new ArgumentNullException("intfcs");
			}

			if (serviceProvider == null)
			{
				throw new ArgumentNullException("serviceProvider");
			}

			intfcs.ForEach(intfc => SetInterfaceRefreshingStatus(intfc));
			foreach (var intfc in intfcs)
			{
				await intfc.RefreshAsync(serviceProvider);
				intfc.UpdateToCurrentStatus();
			}
		}

		/// <summary>
		/// Recomputes the status of every instrument on the interface after a refresh session.
		/// </summary>
		private static void UpdateStatus(this InterfaceViewModel intfc)
		{
			intfc.Instruments.ForEach(instrument =>
			{
				instrument.UpdateStatus();
			});
		}

		/// <summary>
		/// Each menu descriptor re-evaluates its own status against this instrument.
		/// </summary>
		public static void UpdateMenuCommands(this InstrumentViewModel instrument)
		{
			if (instrument == null)
			{
				throw new ArgumentNullException("instrument");
			}

			instrument.MenuCommands.ForEach(d => d.UpdateDescriptorStatus(instrument));
		}

		/// <summary>
		/// Each menu descriptor re-evaluates its own status against this interface.
		/// </summary>
		public static void UpdateMenuCommands(this InterfaceViewModel intfc)
		{
			if (intfc == null)
			{
				throw new ArgumentNullException("intfc");
			}

			intfc.MenuCommands.ForEach(d => d.UpdateDescriptorStatus(intfc));
		}

		/// <summary>
		/// Update the lock/unlock button on the backstage and status on the Tabbed query control.
		/// </summary>
		/// <param name="intfc">Interface view model instance.</param>
		public static void UpdateViewModeStatus(this InterfaceViewModel intfc)
		{
			// Acts only when the detail content is an InstrumentEditViewModel that is in view
			// mode.
			if (intfc.DetailContent != null)
			{
				// Make sure the tab is not being instrument panel
				var editViewMode = intfc.DetailContent.As<InstrumentEditViewModel>();
				if (editViewMode != null && editViewMode.InViewMode)
				{
					editViewMode.UpdateViewModeStatus();
				}
			}
		}

		/// <summary>
		/// Update the Interface detail tab and its content
		/// </summary>
		/// <param name="intfc">Interface view model instance.</param>
		public static void UpdateInterfaceDetail(this InterfaceViewModel intfc, string newVisaName)
		{
			// Modify the interface value in device name and refresh context.
			if (intfc.DetailContent != null)
			{
				// Every occurrence of the old interface id in DeviceName is replaced, and the view
				// is then reloaded through LoadedCommand. For example, id "GPIB0" with DeviceName
				// "GPIB0::7::INSTR" and new name "GPIB1" gives "GPIB1::7::INSTR".
				var editViewMode = intfc.DetailContent.As<InstrumentEditViewModel>();
				// device name contains visa interface id and covert visa interface id to new name
				var visaInterfaceId = editViewMode?.VisaInterfaceId;
				var deviceName = editViewMode?.DeviceName;

				if (!string.IsNullOrEmpty(visaInterfaceId) && !string.IsNullOrEmpty(deviceName))
				{
					editViewMode.DeviceName = deviceName?.Replace(visaInterfaceId, newVisaName);
					editViewMode?.LoadedCommand.Execute(null);
				}
			}
		}

		public static void UpdateStatus(this InterfaceViewModel intfc, string status)
		{
			if (intfc == null)
			{
				throw new ArgumentNullException("intfc");
			}

			intfc.DisplayStatus = status;
		}

		public static void LaunchProductUrl(this InstrumentViewModel instr)
		{
			if (instr == null)
			{
				throw new ArgumentNullException("instr");
			}

			// Delegates to the raw model overload below.
			instr.GetInstrumentModel().LaunchProductUrl();
		}

		public static void LaunchProductUrl(this RawInstrumentModel instr)
		{
			if (instr == null)
			{
				throw new ArgumentNullException("instr");
			}

			// An empty WebPageUrl falls back to a fixed default site. The URL is then handed to
			// Process.Start.
			var url = string.IsNullOrEmpty(instr.WebPageUrl) ? "http://www.vendor.example" : instr.WebPageUrl;
			Process.Start(url);
		}

		/// <summary>
		/// This tolerates null: a null view model or a null raw model both give false.
		/// </summary>
		public static bool IsMergeToChassis(this InstrumentViewModel instr)
		{
			bool isMergeToChassis = false;

			if (instr != null)
			{
				var raw = instr.GetInstrumentModel();
				isMergeToChassis = raw == null ? false : raw.MergeToChassis();
			}

			return isMergeToChassis;
		}

		/// <summary>
		/// Shows the current web page.
		/// </summary>
		public static void ShowWebUi(this InstrumentViewModel instr)
		{
			if (instr == null)
			{
				throw new ArgumentNullException("instr");
			}

			// The friendly address is used as the host to open. When it is empty, nothing happens.
			var ipAddress = instr.FriendlyAddress;
			
			if (string.IsNullOrEmpty(ipAddress))
			{
				return;
			}

			// User press ENTER or SPACE key to show current web page.
			if (!string.IsNullOrEmpty(ipAddress))
			{
				try
				{
					ShowWebPageAsSeparateProcess(ipAddress);
				}
				catch (Exception ex)
				{
					// Failures from opening the page, including the ApplicationException raised
					// below, are logged and not rethrown.
					ServiceLocator.Current
						.GetService<ILoggerFactory>()
						.CreateLogger<InstrumentViewModel>()
						.LogError(string.Format("Error trapped from GlobalCommands.ShowWebPage. Error is\n{0}", ex.Message));
				}
			}
		}

		/// <summary>
		/// Shows the web host or ip address.
		/// </summary>
		public static void ShowWebUi(this string ipAddress)
		{
			// Same as the view model overload, but takes the host or IP directly.
			if (string.IsNullOrEmpty(ipAddress))
			{
				return;
			}

			// User press ENTER or SPACE key to show current web page.
			if (!string.IsNullOrEmpty(ipAddress))
			{
				try
				{
					ShowWebPageAsSeparateProcess(ipAddress);
				}
				catch (Exception ex)
				{
					ServiceLocator.Current
						.GetService<ILoggerFactory>()
						.CreateLogger<InstrumentViewModel>()
						.LogError(string.Format("Error trapped from GlobalCommands.ShowWebPage. Error is\n{0}", ex.Message));
				}
			}
		}

		/// <summary>
		/// Shows the web page as separate process.
		/// </summary>
		/// <param name="host">instrument id, can be hostname or IP.</param>
		private static void ShowWebPageAsSeparateProcess(string host)
		{
			if (string.IsNullOrEmpty(host))
			{
				throw new ArgumentNullException("host");
			}

			string canonicalUrl = host.FormCannonicalHttpUrl();

			// Some instrument Web UIs reject IPv6 access via HTTP, always redirect it to HTTPS.
			// If both HTTP and HTTPS are supported, always use HTTPS. The secure HTTPS access requires
			// to load the self-signed or bad certificate from the instrument firmware.
			string secUrl = canonicalUrl.Replace("http://", "https://");

			var httpsAccessResult = canAccessHttpsUrl(secUrl);
			
			if (httpsAccessResult == null)
			{
				// it shows the dialog to confirm to trust this host. Exit immediately.
				return;
			}

			// The HTTPS URL replaces the HTTP one only on a true result, which can happen when the
			// user has accepted the certificate in the dialog.
			if (httpsAccessResult == true)
			{
				canonicalUrl = secUrl;
			}

			Uri uri = null;

			try
			{
				// A malformed URL surfaces as an ApplicationException that wraps the
				// UriFormatException.
				uri = new Uri(canonicalUrl);
			}

			catch (UriFormatException ex)
			{
				throw new ApplicationException(string.Format("Invalidate Url: {0}.", canonicalUrl), ex);
			}

			if (uri == null)
			{
				// Exit silently since no instrument available to display.
				return;
			}

			var uriString = uri.ToString();

			try
			{
				// A failure to start the process is rethrown as an ApplicationException carrying
				// the URL.
				Process.Start(new ProcessStartInfo(uriString));
			}
			catch (Exception ex)
			{
				throw new ApplicationException(string.Format("Cannot open url: {0}", uriString), ex);
			}
		}

		/// <summary>
		/// Destination URLs MUST always have an explicitly specified protocol scheme.
		/// </summary>
		/// <param name="hostOrIpAddress">IP address or Host name.</param>
		/// <returns>An cannonical http url.</returns>
		public static string FormCannonicalHttpUrl(this string hostOrIpAddress)
		{
			// All probable IPv6 formats are covered before calling this function in SpecialInstrWebUiViewModel.DoubleClickCommand by calling
			// IPHelper.ParseAndValidateAddress(LxiAddress, ref ip, ref validationRsult). The host is either IPv4 or IPv6.

			if (string.IsNullOrWhiteSpace(hostOrIpAddress))
			{
				// Null, empty or whitespace-only input yields an empty string instead of a URL.
				return string.Empty;
			}

			string interPath = hostOrIpAddress.Trim();

			// The user might already include "http://"
			// Don't double-add it.
			// Although he may try any case. 
			string ipOrHost = string.Empty;
			string fullUrl = string.Empty;

			if (interPath.StartsWith("http:", StringComparison.InvariantCultureIgnoreCase) || interPath.StartsWith("https:", StringComparison.InvariantCultureIgnoreCase))
			{
				fullUrl = interPath;
			}
			else
			{
				ipOrHost = makeWrappedIpAddress(interPath);
				fullUrl = string.Format("http://{0}", ipOrHost);
			}

			return fullUrl;
		}

		/// <summary>
		/// IPv6 format returned by ESL service which is just one part of scope id
		/// is not valid format for stack.
		/// So in a GUI it must be converted to correct form.
		/// </summary>
		/// <param name="host">Host name or IP address.</param>
		/// <returns>Well formated IP address or host name.</returns>
		private static string makeWrappedIpAddress(string host)
		{
			if (string.IsNullOrWhiteSpace(host))
			{
				return string.Empty;
			}

			string hostStr = host.Trim();

			// A leading "[" means the address is already bracketed, so it is returned as it is.
			if (hostStr.StartsWith("[", StringComparison.InvariantCultureIgnoreCase))
			{
				return hostStr;
			}

			// Only strings that parse as IPv6 addresses are wrapped in brackets, so "::1" becomes
			// "[::1]". IPv4 addresses and host names pass through trimmed.
			IPAddress ip = null;

			// test ip address anyway
			if (isValidIPAddress(host, out ip) && ip.AddressFamily == AddressFamily.InterNetworkV6)
			{
				hostStr = string.Format("[{0}]", hostStr);
			}

			return hostStr;
		}

		/// <summary>
		/// Returns the TryParse result. For null or empty input it returns false and ip stays null.
		/// </summary>
		private static bool isValidIPAddress(string ipAddress, out IPAddress ip)
		{
			bool isValid = false;
			ip = null;

			if (string.IsNullOrEmpty(ipAddress))
			{
				return false;
			}

			try
			{
				isValid = IPAddress.TryParse(ipAddress, out ip);
			}
			catch
			{
				isValid = false;
			}

			return isValid;
		}

		// This may not be the "parent" ID you are looking for.
		// Needed by aliasing code.
		public static string GetParentId(this RawInstrumentModel instr)
		{
			// Returns the ParentHashKey of the first address, or null when the model has no
			// addresses.
			return instr.GetAddresses().FirstOrDefault()?.ParentHashKey;
		}

		/// <summary>
		/// Gathers the repository aliases for every address, then syncs the model's alias package
		/// to them by name: names not found are removed and missing ones are added. PrimaryAlias
		/// becomes the first gathered alias name, or null. The gathered sequence is lazy, so the
		/// repository is queried again on each enumeration.
		/// </summary>
		public static void UpdatePrimaryAlias(this InstrumentViewModel instrument, IAliasRepository aliasRepository)
		{
			if (instrument == null)
				throw new ArgumentNullException("instrument");

			if (aliasRepository == null)
				throw new ArgumentNullException("aliasRepository");

			var all = instrument.Addresses.SelectMany(address => aliasRepository.GetAliases(address.VisaAddress));

			var firstOrDefault = all.FirstOrDefault();

			var package = instrument.GetInstrumentModel().GetPackage<InstrumentAliasDataPackage>();

			if (package != null)
			{
				// ToArray takes a snapshot, so removing items does not alter the collection being
				// iterated.
				foreach (var a in package.Aliases.ToArray())
				{
					if (!Contains(all, a))
					{
						package.Aliases.Remove(a);
					}
				}

				foreach (var a in all)
				{
					if (!Contains(package.Aliases, a))
					{
						package.Aliases.Add(a);
					}
				}
			}

			// PrimaryAlias is set even when the model has no alias package.
			instrument.PrimaryAlias = firstOrDefault != null ? firstOrDefault.Name : null;
		}
		
		/// <summary>
		/// Aliases match by Name alone, using case-sensitive string equality.
		/// </summary>
		private static bool Contains(IEnumerable<RawAliasModel> aliases, RawAliasModel alias)
		{
			return aliases.Any(x => x.Name == alias.Name);
		}

		public static bool IsNonTraditionalChassis(this InstrumentViewModel instrument)
		{
			return instrument.CanIdentifyChassis;
		}

		/// <summary>
		/// The address is chosen in this order: RawControllerAddress for a non-traditional chassis,
		/// then the selected address when it is non-empty, then the first address, then an empty
		/// string.
		/// </summary>
		public static string GetSelectedOrDefaultPxiAddress(this InstrumentViewModel instrument)
		{
			if (instrument == null)
			{
				throw new ArgumentNullException("instrument");
			}

			string address = instrument.Addresses.Count > 0 ? instrument.Addresses.FirstOrDefault().VisaAddress : string.Empty;
			if (instrument.IsNonTraditionalChassis())
			{
				address = instrument.RawControllerAddress;
			}
			else if (instrument.SelectedAddress != null && !string.IsNullOrEmpty(instrument.SelectedAddress.VisaAddress))
			{
				address = instrument.SelectedAddress.VisaAddress;
			}

			return address;
		}

		/// <summary>
		/// Unlike the method above, this never falls back, and returns an empty string when nothing
		/// usable is selected.
		/// </summary>
		public static string GetSelectedPxiAddress(this InstrumentViewModel instrument)
		{
			if (instrument == null)
			{
				throw new ArgumentNullException("instrument");
			}

			string address = string.Empty;

			if (instrument.SelectedAddress != null && !string.IsNullOrEmpty(instrument.SelectedAddress.VisaAddress))
			{
				address = instrument.SelectedAddress.VisaAddress;
			}

			return address;
		}

		public static async void GetFpgaStatus(this InstrumentViewModel instrument, IServiceProvider serviceProvider)
		{
			// Have to consider the fact someone can use SensorModules for an FPGA instrument
			if (instrument.IsPxiChassis && instrument.IsFpgaChassis && instrument.WorkStatus == WorkStatus.Completed && !instrument.UpdatingFpga)
			{
				// Runs only for a PXI FPGA chassis whose work is completed and that is not already
				// updating FPGA. Other instruments are left untouched.
				var id = instrument.ChassisId;

				var log = serviceProvider.GetService<ILoggerFactory>().CreateLogger<InstrumentViewModel>();

				// We still need to poll the server periodically, but we don't need to blindly update
				// FPGA every time a page is view or search is performed.
				// This can be performed as a one shot event on instrument refresh.
				if (!string.IsNullOrEmpty(id))
				{
					var apiService = serviceProvider.GetService<IApiService>();
					try
					{
						var fpga = await apiService.GetFpgaStateAsync(id);
						// CanUpdateFpga is always the inverse of the state being UpToDate. An API
						// failure leaves both values unchanged and is only logged.
						instrument.FpgaChassisState = fpga ? FpgaState.UpToDate : FpgaState.NotUpToDate;
						instrument.CanUpdateFpga = !(instrument.FpgaChassisState == FpgaState.UpToDate);
						log.LogInformation(
							string.Format("Get the FPGA state for Chassis: {0} is {1}.",
							instrument.ChassisId,
							fpga ? "UpToDate" : "Not UpToDate"));
					}
					catch (Exception ex)
					{
						log.LogError(string.Format("Cannot get FPGA state for Chassis: {0}. Error is\n{1}", id, ex.Message));
					}
				}
				else
				{
					log.LogInformation("Cannot get FPGA state, because of Bad Chassis Format, the chassisId is empty or null.");
				}
			}
		}

		/// <summary>
		/// Tests a HTTPS URL accessibility and valid cert.
		/// </summary>
		/// <param name="url">URL maybe inaccessible or invalid cert.</param>
		/// <returns>True if access is ok. Null if user cancel it. False if it's unaccessible or user refused trusting it.</returns>
		private static bool? canAccessHttpsUrl(string url)
		{
			// These flags are captured by the certificate callback and read in the catch block to
			// tell the possible outcomes apart.
			var isPopupCertDlg = false;
			bool isYes = false;
			bool isNo = false;

			// Cert error will raise the exception.
			

			// Only test it as HttpWebRequest already does.
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
			// HEAD fetches only the response headers, which is enough to test access and the
			// certificate.
			req.Method = "HEAD";

			try
			{
				var apiService = ServiceLocator.Current.GetService<IApiService>();
				var visualizer = ServiceLocator.Current.GetService<IDialogVisualizer>();
				var resourceProvider = ServiceLocator.Current.GetService<IResourceProvider>();

				// A certificate whose SHA-256 fingerprint the API service already knows is
				// accepted without prompting. Otherwise an OK/Cancel dialog shows the certificate
				// text, and the certificate is accepted only if the OK completion has run.
				req.ServerCertificateValidationCallback =
					(sender, cert, chain, errors) =>
					{
						var fingerprint = getFingerprint(cert);

						if (apiService.CheckFingerprint(fingerprint))
						{
							return true;
						}

						isPopupCertDlg = true;

						var userAgree = false;
						WebUiPopupViewModel m = new WebUiPopupViewModel(cert.ToString());
						string msg = resourceProvider.GetString("LabelWebUI");
						string yesText = resourceProvider.GetString("LabelYes");
						string noText = resourceProvider.GetString("LabelNo");
						Action<DialogCompletedEventArgs> onCompleted = (DialogCompletedEventArgs e) =>
						{
							userAgree = true;
							isYes = true;
						};

						Func<bool> canClose = () => true;

						Action onCancel = () =>
						{
							isNo = true;
						};

						var dialogViewModel = DialogViewModel.ForOkCancelDialog(
							m,
							msg,
							yesText,
							noText,
							onCompleted,
							canClose,
							onCancel,
							() => true);

						visualizer.ShowDialog(dialogViewModel, (object obj) =>
						{
							(obj as Window).MinHeight = 400;
							(obj as Window).MinWidth = 600;
							(obj as Window).MaxHeight = 500;
							(obj as Window).MaxWidth = 600;
						});

						// userAgree is read right after ShowDialog returns, so the result depends
						// on onCompleted having run by then.
						return userAgree;
					};

				using (var webres = (HttpWebResponse)req.GetResponse())
				{
					// Only status 200 counts as accessible. Any other status that does not throw
					// gives false.
					return (webres.StatusCode == HttpStatusCode.OK);
				}
			}
			catch (Exception)
			{
				// If no dialog was shown, or the user picked yes or no, the result is false. If
				// the dialog appeared but neither callback ran, the result is null, which makes
				// the caller return without opening anything.
				return ((isYes || isNo) || !isPopupCertDlg) ? (bool?)false : null;
			}
		}

		// https://stackoverflow.com/questions/7852599/how-to-get-fingerprint-from-public-key-using-c-sharp
		private static string getFingerprint(X509Certificate cert)
		{
			string strHash = string.Empty;
			using (var hashAlg = SHA256.Create())
			{
				// BitConverter produces upper-case hex pairs joined by hyphens. A SHA-256 hash has
				// 32 bytes, giving 64 hex digits and 31 separators, and the hyphens are then
				// swapped for colons.
				strHash = BitConverter.ToString(hashAlg.ComputeHash(cert.GetRawCertData()));

				Console.WriteLine(strHash);
			}

			if (strHash != string.Empty)
			{
				// exactly 95-characters fingerprint
				strHash = strHash.Replace('-', ':');
			}

			return strHash;
		}
	}
}
