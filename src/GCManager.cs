/*
 * Keeps a replicated queue of actor IDs awaiting deletion and, on the primary replica, repeatedly
 * drains it by asking each actor's actor service to delete that actor.
 * RequestGarbageCollectionAsync adds an ID to the "DeletedActors" reliable dictionary in its own
 * committed transaction. RunAsync takes a snapshot of the queued keys, deletes them concurrently
 * through DeleteActorAsync, then waits before the next pass. An ID leaves the dictionary only
 * after its remote delete call has completed.
 */
using System;
using System.Collections.Generic;
using System.Fabric;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Data.Collections;
using Microsoft.ServiceFabric.Services.Communication.Runtime;
using Microsoft.ServiceFabric.Services.Remoting.Runtime;
using Microsoft.ServiceFabric.Services.Runtime;
using SolviLix.Platform.SF.ActorsBase;
using System.Runtime.CompilerServices;
using SolviLix.Platform.SF.ActorsBase.Services;

namespace SolviLix.Platform.SF.GCManager
{
    /// <summary>
    /// An instance of this class is created for each service replica by the Service Fabric runtime.
    /// </summary>
    internal sealed class GCManager : StatefulService, IGarbageCollectionManager
    {
        /// <summary>
        /// Shared by the request path and the deletion loop. Only the keys matter, since every
        /// value written is an empty string.
        /// </summary>
        private const string DeletedActorsDict = "DeletedActors";

        private readonly TimeSpan _gcInterval;

        public GCManager(StatefulServiceContext context) : base(context)
        {
            // The pause runs after a pass finishes, so passes start at least ten seconds apart
            // plus however long the deletions took.
            _gcInterval = TimeSpan.FromSeconds(10);
        }

        public async Task RequestGarbageCollectionAsync(string actorID)
        {
            IReliableDictionary<string, string> actorIDsDict =
                await this.StateManager.GetOrAddAsync<IReliableDictionary<string, string>>(DeletedActorsDict);

            using (var tx = this.StateManager.CreateTransaction())
            {
                // Writing the same empty value on add or update makes repeated requests for one ID
                // leave a single queued key.
                await actorIDsDict.AddOrUpdateAsync(tx, actorID, "", (k, v) => "");

                await tx.CommitAsync();
            }

            PlatformStatefulServiceEventSource.Current.VerboseMessage(this.Context, $"Requested garbage collection of actor '{actorID}'");
        }

        /// <summary>
        /// Optional override to create listeners (e.g., HTTP, Service Remoting, WCF, etc.) for this service replica to handle client or user requests.
        /// </summary>
        /// <returns>A collection of listeners.</returns>
        protected override IEnumerable<ServiceReplicaListener> CreateServiceReplicaListeners()
        {
            return this.CreateServiceRemotingReplicaListeners();
        }

        /// <summary>
        /// This is the main entry point for your service replica.
        /// This method executes when this replica of your service becomes primary and has write status.
        /// </summary>
        /// <param name="cancellationToken">Canceled when Service Fabric needs to shut down this service replica.</param>
        protected override async Task RunAsync(CancellationToken cancellationToken)
        {
            IReliableDictionary<string, string> actorIDsDict =
                await this.StateManager.GetOrAddAsync<IReliableDictionary<string, string>>(DeletedActorsDict);

            while (true)
            {
                // Ends the loop when the replica stops being primary or shuts down. The delay
                // below also observes the token.
                cancellationToken.ThrowIfCancellationRequested();

                List<string> actorIDs = new List<string>();

                // This transaction only reads and is never committed. Keys are copied into a list
                // so it is disposed before the slow remote calls begin.
                using (var tx = this.StateManager.CreateTransaction())
                {
                    Microsoft.ServiceFabric.Data.IAsyncEnumerable<KeyValuePair<string, string>> enumerable =
                        await actorIDsDict.CreateEnumerableAsync(tx);

                    using var enumerator = enumerable.GetAsyncEnumerator();
                    while (await enumerator.MoveNextAsync(cancellationToken))
                    {
                        actorIDs.Add(enumerator.Current.Key);
                    }
                }

                if (actorIDs.Any())
                {
                    // All queued actors are deleted in parallel, and the pass waits for every one
                    // before sleeping.
                    var tasks = actorIDs.Select(id => DeleteActorAsync(id, actorIDsDict)).ToList();

                    await Task.WhenAll(tasks);
                }


                await Task.Delay(_gcInterval, cancellationToken);
            }
        }

        private async Task DeleteActorAsync(string actorID, IReliableDictionary<string, string> actorIDsDict)
        {
            // The remote delete happens before the key is removed. If the process stops between
            // the two steps, the ID is still queued and is retried on a later pass.
            await CallServiceToDeleteActorAsync(actorID);

            using (var tx = this.StateManager.CreateTransaction())
            {
                await actorIDsDict.TryRemoveAsync(tx, actorID);

                await tx.CommitAsync();
            }

            PlatformStatefulServiceEventSource.Current.VerboseMessage(this.Context, $"Garbage collected actor '{actorID}'");
        }

        private async Task CallServiceToDeleteActorAsync(string actorID)
        {
            Uri serviceUri = Utils.GetServiceUri(Context.CodePackageActivationContext.ApplicationName, actorID);

            Microsoft.ServiceFabric.Actors.ActorId sfActorID = new Microsoft.ServiceFabric.Actors.ActorId(actorID);
            // The partition key comes from the ActorId, so the proxy reaches the partition that
            // hosts this actor within the service URI built from the application name.
            long partitionKey = sfActorID.GetPartitionKey();

            var actorServiceProxy = Microsoft.ServiceFabric.Actors.Client.ActorServiceProxy.Create(serviceUri, partitionKey);

            await actorServiceProxy.DeleteActorAsync(sfActorID, CancellationToken.None);
        }
    }
}
