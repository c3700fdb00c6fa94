using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.ServiceFabric.Services.Runtime;
using SolviLix.Platform.SF.ActorsBase;

namespace SolviLix.Platform.SF.GCManager
{
	internal static class Program
	{
		/// <summary>
		/// This is the entry point of the service host process.
		/// </summary>
		private static void Main()
		{
			try
			{
				// This type name must match the service type registered for the application, or
				// the runtime never creates GCManager replicas.
				ServiceRuntime.RegisterServiceAsync("SolviLix.Platform.SF.GCManagerType",
					context => new GCManager(context)).GetAwaiter().GetResult();

				PlatformStatefulServiceEventSource.Current.ServiceTypeRegistered(Process.GetCurrentProcess().Id, typeof(GCManager).Name);

				// Prevents this host process from terminating so services keep running. 
				Thread.Sleep(Timeout.Infinite);
			}
			catch (Exception e)
			{
				PlatformStatefulServiceEventSource.Current.ServiceHostInitializationFailed(e.ToString());
				// Rethrowing after logging ends the host process, so registration failures are not
				// silently swallowed.
				throw;
			}
		}
	}
}
