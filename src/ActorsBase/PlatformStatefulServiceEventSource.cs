/*
 * Defines the service's diagnostic events on .NET EventSource and shares one instance, Current.
 * Events 1 to 3 log verbose messages, the registration of a service type and a failed host start,
 * and each WriteEvent ID matches the ID in its method's Event attribute.
 */
using System.Diagnostics.Tracing;
using System.Fabric;

namespace SolviLix.Platform.SF.ActorsBase
{
    internal sealed class PlatformStatefulServiceEventSource : EventSource
    {
        public static readonly PlatformStatefulServiceEventSource Current = new PlatformStatefulServiceEventSource();

        /// <summary>
        /// NonEvent keeps this helper out of the event manifest; it reads the application name from
        /// the context and forwards to event 1.
        /// </summary>
        [NonEvent]
        public void VerboseMessage(StatefulServiceContext serviceContext, string message) => ServiceMessage(serviceContext.CodePackageActivationContext.ApplicationName, message);

        [Event(1, Level = EventLevel.Verbose, Message = "{0}: {1}")]
        private void ServiceMessage(string applicationName, string message) => WriteEvent(1, applicationName, message);

        [Event(2, Level = EventLevel.Informational, Message = "Service host process {0} registered service type {1}")]
        public void ServiceTypeRegistered(int hostProcessId, string serviceType) => WriteEvent(2, hostProcessId, serviceType);

        [Event(3, Level = EventLevel.Error, Message = "Service host initialization failed: {0}")]
        public void ServiceHostInitializationFailed(string exception) => WriteEvent(3, exception);
    }
}
