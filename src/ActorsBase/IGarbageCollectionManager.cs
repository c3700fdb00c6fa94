/*
 * Remoting contract for asking, by actor ID, that an actor be garbage-collected.
 */
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Services.Remoting;

namespace SolviLix.Platform.SF.ActorsBase.Services
{
    public interface IGarbageCollectionManager : IService
    {
        Task RequestGarbageCollectionAsync(string actorID);
    }
}
