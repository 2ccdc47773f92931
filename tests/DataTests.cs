/*
 * Tests the session data helpers: summary updates keyed by session id, resource records and their
 * stat keys, workflow events, and rebuilding typed sessions from JSON. It also covers the
 * data-store action routed through the session manager and debug messages sent to the monitor.
 * SolverSession gives FromText a derived type to recover. StoreSessionManager records each
 * CreateDataStore call, so a test can see which session id and name reached it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.DataModel.Core;
using Melmedex.Monitoring.Core;
using Melmedex.Tools.Common;
using Melmedex.Workflows.Core.Runtime;
using MongoDB.Bson;
using Xunit;

namespace Melmedex.Application.Core.Tests
{
    /// <summary>
    /// Derived session with one extra property, used to check that FromText restores both the
    /// concrete type and its extra field.
    /// </summary>
    public class SolverSession : Session
    {
        public string Solver { get; set; }
    }

    // A manager of the kind that derives from SessionManager and gives the data store.
    public class StoreSessionManager : SessionManager
    {
        public StoreSessionManager(SessionManagerSettings settings) : base(settings)
        {
        }

        /// <summary>
        /// Pairs are appended in call order; the action test expects exactly one entry after one
        /// run.
        /// </summary>
        public List<(string SessionId, string Name)> Created { get; } = new List<(string, string)>();

        /// <summary>
        /// Records the call, then returns a new empty store, so the action gets a non-null result
        /// while the test reads Created.
        /// </summary>
        public override DataStore CreateDataStore(Session session, string name)
        {
            Created.Add((session.GetId(), name));
            return new DataStore();
        }
    }

    public class DataTests
    {
        [Fact]
        public async Task SummariesKeepPropertiesResourcesOfEachKindAndWorkflowEvents()
        {
            using var host = await Host.StartAsync();
            var session = await Host.InitSampleAsync(Host.StoreSample());
            var id = session.GetId();

            // UpdateProperty takes an expression that names the property; a plain member access is
            // accepted.
            SessionSummary.UpdateProperty(id, s => s.CustomerId, "acme");
            // A selector that does more than access a member (here a method call on it) is
            // expected to throw.
            Assert.Throws<Exception>(() => SessionSummary.UpdateProperty(id, s => s.CustomerId.ToUpper(), "ACME"));
            var resources = new ResourceInfo[]
            {
                new VMResourceInfo() { Queue = "hpc" }, new SolverResourceInfo() { Solver = "beam" }, new FileTransferResourceInfo() { TransferType = TransferType.UploadFromDesktop },
                new AEUResourceInfo() { SoftwareUnitsUsed = 1.5, HardwareUnitsUsed = 2 }, new EncryptionResourceInfo()
            };
            foreach (var resource in resources)
                SessionSummary.AddResource(id, resource);
            session.AddWorkflowEvent(new WorkflowMessage() { BlockId = "b1", BlockName = "Compute", EventOrState = "Completed" });

            var summary = SessionSummary.Get(id);
            Assert.Equal("acme", summary.CustomerId);
            // The summary keeps resources in the order they were added, each as its own derived
            // type.
            Assert.Equal(resources.Select(r => r.GetType()), summary.Resources.Select(r => r.GetType()));
            // Each kind gives its own stat key. VM gives the queue, solver gives the solver, and
            // file transfer gives the transfer type as text. Usage joins software and hardware
            // units with a dash, so 1.5 and 2 give "1.5-2". The encryption record with nothing set
            // gives "unused".
            Assert.Equal(new[] { "hpc", "beam", "UploadFromDesktop", "1.5-2", "unused" }, summary.Resources.Select(r => r.GetStatKey()));
            var ev = Assert.Single(summary.WorkflowEvents);
            Assert.Equal(("b1", "Compute", "Completed"), (ev.BlockId, ev.BlockName, ev.EventOrState));
        }

        [Fact]
        public void FromTextGivesTheTypeThatTheTextNames()
        {
            // The JSON written by ToJson is expected to let FromText rebuild a SolverSession with
            // both properties.
            var text = new SolverSession() { Name = "job", Solver = "beam" }.ToJson();

            var session = Assert.IsType<SolverSession>(Session.FromText(text));
            Assert.Equal(("job", "beam"), (session.Name, session.Solver));

            // A _type naming a type that is not available must not fail: FromText falls back to
            // the base Session and still reads Name.
            var unknown = new Session() { Name = "job", _type = "Melmedex.HPC.Session.Core.HpcSession, Melmedex.HPC.Session.Core" }.ToJson();
            Assert.Equal("job", Assert.IsType<Session>(Session.FromText(unknown)).Name);
        }

        [Fact]
        public async Task CreateDataStoreActionCreatesTheStoreOfItsSession()
        {
            // The callback swaps the session manager's type in the settings list before start, so
            // the services build StoreSessionManager. GetTypeAndAssemblyName gives the string form
            // those settings hold.
            using var host = await Host.StartAsync(s => s.OfType<SessionManagerSettings>().Single().Type = typeof(StoreSessionManager).GetTypeAndAssemblyName());
            var session = await Host.InitSampleAsync(Host.StoreSample());
            var library = new DataStoreLibrary();
            var definition = Assert.Single(library.Definitions);
            // The library exposes exactly one definition, and its only input is StoreName.
            Assert.Equal(("com.melmedex.datastore", typeof(CreateDataStoreAction), "StoreName"), (definition.Library, definition.ActionType, Assert.Single(definition.Inputs).Name));

            // ContextId ties the action to the session, and the store name comes from the
            // StoreName input.
            var state = new ActionInstanceState() { ContextId = session.GetId(), Inputs = { ["StoreName"] = "results" } };
            await new CreateDataStoreAction(Host.Get<Controller>(), state).ExecuteAsync();

            // The action reaches the running session manager and passes it the session id and the
            // input name unchanged.
            Assert.Equal((session.GetId(), "results"), Assert.Single(((StoreSessionManager)Host.Get<SessionManager>()).Created));
        }

        [Fact]
        public async Task TheBaseSessionManagerGivesNoDataStore()
        {
            using var host = await Host.StartAsync();
            // Without an override, CreateDataStore returns null.
            Assert.Null(Host.Get<SessionManager>().CreateDataStore(new Session(), "results"));
        }

        [Fact]
        public async Task DebugMessagesGoToTheSessionsDebugThread()
        {
            // Separate using blocks let the first host be disposed before the second start
            // replaces the services.
            using (var host = await Host.StartAsync())
            {
                var session = await Host.InitSampleAsync(Host.StoreSample());
                await session.LogDebugMessageAsync("mesh ready");
                // Debug messages land under the session's DebugThread id, as the last entry of
                // that thread's list.
                Assert.Equal("mesh ready", Assert.IsType<DebugMessage>(Monitor.Instance.Messages[session.DebugThread.ThreadId].Last()).Message);
            }

            // Removing the Monitor entry from the settings leaves Monitor.Instance null, and
            // logging must then finish without throwing.
            using (var host = await Host.StartAsync(s => s.RemoveAll(x => x.Type == typeof(Monitor).GetTypeAndAssemblyName())))
            {
                var session = await Host.InitSampleAsync(Host.StoreSample());
                Assert.Null(Monitor.Instance);
                await session.LogDebugMessageAsync("mesh ready");
            }
        }
    }
}
