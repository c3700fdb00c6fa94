// Stand-in for the Service Fabric SDK and a one-node cluster: only the members that src/ calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Fabric;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Data;
using Microsoft.ServiceFabric.Data.Collections;
using Microsoft.ServiceFabric.Services.Communication.Runtime;
using Microsoft.ServiceFabric.Services.Remoting;
using Microsoft.ServiceFabric.Services.Runtime;

namespace System.Fabric
{
    public sealed class StatefulServiceContext(string applicationName)
    {
        public CodePackageActivationContext CodePackageActivationContext { get; } = new(applicationName);
    }

    public sealed class CodePackageActivationContext(string applicationName)
    {
        public string ApplicationName => applicationName;
    }
}

namespace Microsoft.ServiceFabric.Services.Runtime
{
    public abstract class StatefulService(StatefulServiceContext serviceContext)
    {
        public StatefulServiceContext Context => serviceContext;
        public ReliableStateManager StateManager { get; } = new();
        protected internal abstract IEnumerable<ServiceReplicaListener> CreateServiceReplicaListeners();
        protected internal abstract Task RunAsync(CancellationToken cancellationToken);
    }

    public static class ServiceRuntime
    {
        static ServiceRuntime() => new ConsoleEventListener();

        public static Task RegisterServiceAsync(string serviceTypeName, Func<StatefulServiceContext, StatefulService> serviceFactory)
        {
            string applicationName = Environment.GetEnvironmentVariable("Fabric_ApplicationName")
                ?? throw new InvalidOperationException($"{serviceTypeName}: not started by the Service Fabric runtime");
            StatefulService service = serviceFactory(new StatefulServiceContext(applicationName));
            foreach (ServiceReplicaListener listener in service.CreateServiceReplicaListeners())
                listener.Open();
            // A faulted replica is restarted 10 s later.
            Task.Run(async () =>
            {
                while (true)
                {
                    // RunAsync gets CancellationToken.None here, so it is never told to stop,
                    // unlike Service Fabric, which cancels the token when the replica closes or
                    // loses its primary role.
                    try { await service.RunAsync(CancellationToken.None); return; }
                    catch (Exception e) { Console.WriteLine($"RunAsync failed: {e.Message}"); }
                    await Task.Delay(TimeSpan.FromSeconds(10));
                }
            });
            return Task.CompletedTask;
        }

        // The cluster's diagnostics: events of EventSources that are not .NET's own.
        private sealed class ConsoleEventListener : EventListener
        {
            protected override void OnEventSourceCreated(EventSource eventSource)
            {
                if (!eventSource.GetType().Assembly.Location.StartsWith(RuntimeEnvironment.GetRuntimeDirectory()))
                    EnableEvents(eventSource, EventLevel.Verbose);
            }

            protected override void OnEventWritten(EventWrittenEventArgs e)
            {
                Console.WriteLine($"{e.EventName}: {string.Format(e.Message, e.Payload.ToArray())}");
            }
        }
    }
}

namespace Microsoft.ServiceFabric.Services.Communication.Runtime
{
    public sealed class ServiceReplicaListener(Action open)
    {
        public void Open() => open();
    }
}

namespace Microsoft.ServiceFabric.Services.Remoting
{
    public interface IService
    {
    }
}

namespace Microsoft.ServiceFabric.Services.Remoting.Runtime
{
    public static class ServiceRemotingExtensions
    {
        // Calls come from standard input, a line each: a method, then its arguments.
        public static IEnumerable<ServiceReplicaListener> CreateServiceRemotingReplicaListeners(this StatefulService service)
        {
            return [new ServiceReplicaListener(() => Task.Run(async () =>
            {
                for (string line; (line = Console.In.ReadLine()) != null;)
                {
                    try
                    {
                        string[] words = line.Split(' ');
                        var method = service.GetType().GetInterfaces().Select(i => i.GetMethod(words[0])).First(m => m != null);
                        await (Task)method.Invoke(service, words[1..]);
                        Console.WriteLine($"{line}: done");
                    }
                    catch (Exception e) { Console.WriteLine($"{line}: {e.Message}"); }
                }
            }))];
        }
    }
}

namespace Microsoft.ServiceFabric.Data
{
    public sealed class ReliableStateManager
    {
        /// <summary>
        /// All state stays in this process's memory, while Service Fabric replicates reliable
        /// collections and persists them.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _states = new();

        public Task<T> GetOrAddAsync<T>(string name) => Task.FromResult((T)_states.GetOrAdd(name, _ =>
            Activator.CreateInstance(typeof(ReliableDictionary<,>).MakeGenericType(typeof(T).GetGenericArguments()))));

        public Transaction CreateTransaction() => new();
    }

    public sealed class Transaction : IDisposable
    {
        internal readonly List<Action> Writes = new();

        public Task CommitAsync()
        {
            Writes.ForEach(write => write());
            return Task.CompletedTask;
        }

        public void Dispose() { }
    }

    public interface IAsyncEnumerable<T>
    {
        IAsyncEnumerator<T> GetAsyncEnumerator();
    }

    public interface IAsyncEnumerator<T> : IDisposable
    {
        T Current { get; }
        Task<bool> MoveNextAsync(CancellationToken cancellationToken);
    }
}

namespace Microsoft.ServiceFabric.Data.Collections
{
    public interface IReliableDictionary<TKey, TValue>
    {
        Task AddOrUpdateAsync(Transaction tx, TKey key, TValue addValue, Func<TKey, TValue, TValue> updateValueFactory);
        Task TryRemoveAsync(Transaction tx, TKey key);
        Task<IAsyncEnumerable<KeyValuePair<TKey, TValue>>> CreateEnumerableAsync(Transaction tx);
    }

    internal sealed class ReliableDictionary<TKey, TValue> : IReliableDictionary<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, TValue> _committed = new();

        public Task AddOrUpdateAsync(Transaction tx, TKey key, TValue addValue, Func<TKey, TValue, TValue> updateValueFactory)
        {
            tx.Writes.Add(() => _committed.AddOrUpdate(key, addValue, updateValueFactory));
            return Task.CompletedTask;
        }

        public Task TryRemoveAsync(Transaction tx, TKey key)
        {
            tx.Writes.Add(() => _committed.TryRemove(key, out _));
            return Task.CompletedTask;
        }

        public Task<IAsyncEnumerable<KeyValuePair<TKey, TValue>>> CreateEnumerableAsync(Transaction tx)
        {
            return Task.FromResult<IAsyncEnumerable<KeyValuePair<TKey, TValue>>>(new Snapshot<KeyValuePair<TKey, TValue>>(_committed.ToList().GetEnumerator()));
        }
    }

    internal sealed class Snapshot<T>(IEnumerator<T> entries) : IAsyncEnumerable<T>, IAsyncEnumerator<T>
    {
        public T Current => entries.Current;
        public IAsyncEnumerator<T> GetAsyncEnumerator() => this;
        public Task<bool> MoveNextAsync(CancellationToken cancellationToken) => Task.FromResult(entries.MoveNext());
        public void Dispose() => entries.Dispose();
    }
}

namespace Microsoft.ServiceFabric.Actors
{
    public sealed class ActorId(string id)
    {
        public long GetPartitionKey() => id.Aggregate(17L, (hash, c) => hash * 31 + c);

        public override string ToString() => id;
    }
}

namespace Microsoft.ServiceFabric.Actors.Client
{
    public sealed class ActorServiceProxy(Uri serviceUri, long partitionKey)
    {
        public static ActorServiceProxy Create(Uri serviceUri, long partitionKey) => new(serviceUri, partitionKey);

        public Task DeleteActorAsync(ActorId actorId, CancellationToken cancellationToken)
        {
            // No actor is removed and the call cannot fail: this stub only prints a line, while
            // the real proxy deletes the actor and its state on its service.
            Console.WriteLine($"{serviceUri} partition {partitionKey}: actor '{actorId}' deleted");
            return Task.CompletedTask;
        }
    }
}
