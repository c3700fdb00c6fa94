using System;

namespace SolviLix.Platform.SF.ActorsBase
{
    internal static class Utils
    {
        // An actor ID is "{actor service name}:{key}".
        public static Uri GetServiceUri(string applicationName, string actorID)
        {
            return new Uri($"{applicationName}/{actorID.Substring(0, actorID.IndexOf(':'))}");
        }
    }
}
