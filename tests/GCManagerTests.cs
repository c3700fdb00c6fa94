/*
 * Runs the program's entry point in-process through reflection, feeding it remoting calls as
 * standard-input lines and asserting on console output. StartAndWaitFor sets the application name,
 * replaces the process-wide console streams and polls the captured text every 100 ms until the
 * condition holds or 45 seconds pass.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.ServiceFabric.Actors;
using Xunit;

namespace SolviLix.Platform.SF.GCManager.Tests
{
    public class GCManagerTests
    {
        private static readonly MethodInfo Main = typeof(GCManager).Assembly.EntryPoint;

        // Replicas of earlier tests go on running, so each test looks for its own actors.
        private static string StartAndWaitFor(string calls, Func<string, bool> seen)
        {
            Environment.SetEnvironmentVariable("Fabric_ApplicationName", "fabric:/Platform");
            var output = new StringWriter();
            Console.SetIn(new StringReader(calls));
            Console.SetOut(output);
            // A background thread lets the test keep polling while the entry point runs, and it
            // does not keep the process alive once the tests end.
            new Thread(() => Main.Invoke(null, null)) { IsBackground = true }.Start();
            for (var deadline = DateTime.Now.AddSeconds(45); ; Thread.Sleep(100))
            {
                string text;
                // Console.SetOut wraps the writer in a synchronized TextWriter that locks on
                // itself, so holding that lock stops writes while the StringWriter is read.
                lock (Console.Out) text = output.ToString();
                if (seen(text) || DateTime.Now > deadline) return text;
            }
        }

        [Fact]
        public void HostNotStartedByRuntimeLogsFailureAndRethrows()
        {
            Environment.SetEnvironmentVariable("Fabric_ApplicationName", null);
            var output = new StringWriter();
            Console.SetOut(output);
            Assert.Throws<TargetInvocationException>(() => Main.Invoke(null, null));
            Assert.Contains("ServiceHostInitializationFailed", output.ToString());
        }

        [Fact]
        public void QueuedActorsAreDeletedOnceOnTheirServices()
        {
            // Orders:1 is requested twice, and the Single assertion below checks that it is
            // deleted only once.
            string text = StartAndWaitFor("RequestGarbageCollectionAsync Orders:1\nRequestGarbageCollectionAsync Orders:1\nRequestGarbageCollectionAsync Users:7\n",
                t => t.Contains("collected actor 'Orders:1'") && t.Contains("collected actor 'Users:7'"));
            Assert.Contains("registered service type GCManager", text);
            Assert.Single(Regex.Matches(text, $"fabric:/Platform/Orders partition {new ActorId("Orders:1").GetPartitionKey()}: actor 'Orders:1' deleted"));
            Assert.Contains("fabric:/Platform/Users partition", text);
        }

        [Fact]
        public void FailedDeletionStaysQueuedWhileOthersAreCollected()
        {
            // 'bad' has no service-name colon. Two 'RunAsync failed' lines mean the stub restarted
            // RunAsync at least once, 10 s later, yet Jobs:3 was deleted exactly once.
            string text = StartAndWaitFor("RequestGarbageCollectionAsync bad\nRequestGarbageCollectionAsync Jobs:3\n",
                t => Regex.Matches(t, "RunAsync failed").Count >= 2);
            Assert.Equal(2, Regex.Matches(text, "RunAsync failed").Count);
            Assert.Single(Regex.Matches(text, "actor 'Jobs:3' deleted"));
            Assert.DoesNotContain("'bad' deleted", text);
        }
    }
}
