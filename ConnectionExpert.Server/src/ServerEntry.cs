/*
 * Starts and stops the server through one bootstrapper. Starting runs the bootstrapper, stores the
 * command-line arguments in the builder's properties and awaits the startup actions. IsRunning
 * becomes true only after those actions finish.
 */
using Connectivity.Common;

namespace ConnectionExpert.Server
{
	public sealed class ServerEntry
	{
		private readonly string[] mServiceArgs;
		private ServerBootstrapper mBootstrapper;

		public bool IsRunning
		{
			get;
			private set;
		}

		public ServerEntry()
		{
			mBootstrapper = new ServerBootstrapper();
		}

		public ServerEntry(string[] args) : this()
		{
			mServiceArgs = args;
		}

		public ILogger Logger
		{
			get
			{
				return mBootstrapper.Logger;
			}
		}

		public async void StartServer()
		{
			mBootstrapper.Run();
			// The arguments are stored before the startup actions run, so those actions can read
			// them under StartupArguments.
			mBootstrapper.Builder.Properties["StartupArguments"] = mServiceArgs;
			await mBootstrapper.Builder.UseStartupActions().RunStartupActions();
			IsRunning = true;
		}

		public async void StopServer()
		{
			await mBootstrapper.Builder.UseShutdownActions().RunShutdownActions();
			IsRunning = false;
		}
	}
}
