/*
 * Tests session control through the applications service: restart, hard and soft interrupt,
 * commands to a running workflow, renaming or moving a session, and deletion. Each test starts its
 * own host and uses the sample application. Sessions from RunSampleAsync have a workflow instance
 * on the controller; sessions from InitSampleAsync have none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Monitoring.Core;
using Melmedex.Permissions.Core;
using Melmedex.Workflows.Core;
using Melmedex.Workflows.Core.Runtime;
using Melmedex.Workflows.Core.Runtime.Library;
using Xunit;

namespace Melmedex.Application.Core.Tests
{
    public class SessionControlTests
    {
        [Fact]
        public async Task RestartKeepsThePreviousRunAndRunsTheWorkflowAnew()
        {
            using var host = await Host.StartAsync();
            var application = Host.StoreSample();
            var first = await Host.RunSampleAsync(application);
            // Completing the first run ends it, so the restart below starts from a finished
            // session with a start and an end time.
            await Host.Get<NotificationManager>().PublishTopicEventAsync(first, new WorkflowStateChangeEventData() { State = BlockState.Completed });
            var session = Host.Get<SessionManager>().GetSessionById(first.GetId());
            var (started, ended) = (session.StartedTime, session.LastStateChange);

            // Restart records the previous run in the summary, sets the session back to Running
            // and starts a new workflow instance.
            await Host.Get<ApplicationsService>().RestartSessionAsync(session, application, new Dictionary<string, object>());

            var summary = SessionSummary.Get(session.GetId());
            var previous = Assert.Single(summary.PreviousSessions);
            // The previous run's times are the session's StartedTime and LastStateChange from
            // before the restart.
            Assert.Equal((started, ended), (previous.StartTime, previous.FinishTime));
            // CompletedTime is reset to DateTime.MinValue while the new run goes on.
            Assert.Equal((SessionState.Running, DateTime.MinValue), (summary.State, summary.CompletedTime));
            var stored = Host.Get<SessionManager>().GetSessionById(session.GetId());
            Assert.Equal(SessionState.Running, stored.State);
            Assert.NotEqual(first.RunningWorkflowId, stored.RunningWorkflowId);
            Assert.Equal(stored.RunningWorkflowId, Assert.Single(Host.Get<Controller>().Instances[session.GetId()]).InstanceState.Id);
            // The first run's main thread is gone from the monitor, and five threads belong to the
            // session, the same count a new session gets.
            Assert.False(Monitor.Instance.Threads.ContainsKey(first.MainThread.ThreadId));
            Assert.Equal(5, Monitor.Instance.Threads.Values.Count(t => t.Session == session.GetId()));
            // One start mail is expected per run, two in all.
            Assert.Equal(2, host.Mails().Count(m => m.Contains("Subject: Job Started - job")));
        }

        [Fact]
        public async Task InterruptRequestsTheRunningWorkflowToAbortOrToStop()
        {
            using var host = await Host.StartAsync();
            var session = await Host.RunSampleAsync(Host.StoreSample());
            var hard = Host.Subscribe("InterruptRequested");
            var soft = Host.Subscribe("SoftInterruptRequested");

            // The default interrupt is hard and publishes on InterruptRequested; passing false
            // publishes on SoftInterruptRequested instead.
            await Host.Get<ApplicationsService>().InterruptAsync(session);
            await Host.Get<ApplicationsService>().InterruptAsync(session, false);

            var abort = (CustomEventData)Assert.Single(hard);
            // Message ids are Abort_ or Interrupt_ followed by the running workflow id, which is
            // also the block id.
            Assert.Equal(($"Abort_{session.RunningWorkflowId}", session.RunningWorkflowId, session.GetId()), (abort.MessageId, abort.BlockId, abort.ContextId));
            Assert.Equal($"Interrupt_{session.RunningWorkflowId}", Assert.Single(soft).MessageId);
            // Requesting an interrupt leaves the state unchanged: the session stays Running until
            // the workflow reports an end state.
            Assert.Equal(SessionState.Running, Host.Get<SessionManager>().GetSessionById(session.GetId()).State);
        }

        [Fact]
        public async Task InterruptWithNoRunningWorkflowForcesTheInterruption()
        {
            using var host = await Host.StartAsync();
            var session = await Host.InitSampleAsync(Host.StoreSample());

            // With no workflow running there is nothing to ask, so the session is ended at once as
            // Interrupted.
            await Host.Get<ApplicationsService>().InterruptAsync(session);

            host.AssertEndedAndCleared(session, SessionState.Interrupted, "Job Interrupted - job", "The job has been interrupted.");
        }

        [Fact]
        public async Task AFailedAbortRequestForcesTheInterruption()
        {
            using var host = await Host.StartAsync();
            var session = await Host.RunSampleAsync(Host.StoreSample());
            // This handler throws, which makes the abort request fail.
            Host.Subscribe("InterruptRequested", d => throw new InvalidOperationException("engine unreachable"));

            await Host.Get<ApplicationsService>().InterruptAsync(session);

            // The failure does not reach the caller; the session is still ended as Interrupted
            // with the full clean-up.
            host.AssertEndedAndCleared(session, SessionState.Interrupted, "Job Interrupted - job", "The job has been interrupted.");
        }

        [Fact]
        public async Task RunCommandDeliversACommandOnceToTheRunningWorkflow()
        {
            using var host = await Host.StartAsync();
            var applications = Host.Get<ApplicationsService>();
            var application = Host.StoreSample();
            var session = await Host.RunSampleAsync(application);
            var idle = await Host.InitSampleAsync(application, "idle");
            var commands = Host.Subscribe("RunCommand");
            var inputs = new Dictionary<string, string>() { ["Level"] = "2" };

            // Each call returns a new request id, yet the two identical calls publish only one
            // RunCommand event.
            var requestId = await applications.RunCommandAsync(session, "Refine", "/Solve/Compute", inputs, "mesh");
            var repeated = await applications.RunCommandAsync(session, "Refine", "/Solve/Compute", inputs, "mesh");

            var command = (RunCommandEventData)Assert.Single(commands);
            Assert.Equal((requestId, session.RunningWorkflowId, "Refine", "/Solve/Compute", inputs), (command.RequestId, command.BlockId, command.Command, command.WorkflowPath, command.Inputs));
            Assert.NotEqual(requestId, repeated);
            // A session with no running workflow gets null and no command.
            Assert.Null(await applications.RunCommandAsync(idle, "Refine", "/Solve/Compute", inputs));
        }

        [Fact]
        public async Task ModifySessionRenamesAndMovesItToAnotherApplication()
        {
            using var host = await Host.StartAsync();
            var session = await Host.RunSampleAsync(Host.StoreSample());
            var other = Host.StoreSample();
            other.Name = "OtherSolver";

            // Renames the session and moves the stored session and its summary to the other
            // application's id and name.
            Host.Get<ApplicationsService>().ModifySession(session.GetId(), "renamed", other, null);

            var stored = Host.Get<SessionManager>().GetSessionById(session.GetId());
            var summary = SessionSummary.Get(session.GetId());
            Assert.Equal(("renamed", other._id, "OtherSolver"), (stored.Name, stored.ApplicationId, stored.ApplicationName));
            Assert.Equal((other._id, "OtherSolver"), (summary.ApplicationId, summary.ApplicationName));
            // An unknown session id gives null.
            Assert.Null(Host.Get<ApplicationsService>().ModifySession("unknown", "renamed", other, null));
        }

        [Fact]
        public async Task SessionsAreFoundByIdAndDeleted()
        {
            using var host = await Host.StartAsync();
            var sessionManager = Host.Get<SessionManager>();
            var session = await Host.RunSampleAsync(Host.StoreSample());

            Assert.Equal("job", sessionManager.TryGetSessionById(session.GetId()).Name);
            // Deleting marks the summary Deleted instead of removing it, and removes the stored
            // session and its permission entries.
            await sessionManager.DeleteSessionAsync(session);

            Assert.True(SessionSummary.Get(session.GetId()).Deleted);
            Assert.Null(sessionManager.GetSessionById(session.GetId()));
            Assert.DoesNotContain(Host.Get<PermissionsService>().Entries, e => e.ResourceId == session.GetId());
            // After deletion, TryGetSessionById throws NotFoundSessionException carrying the id,
            // where GetSessionById returns null.
            Assert.Equal(session.GetId(), Assert.Throws<NotFoundSessionException>(() => sessionManager.TryGetSessionById(session.GetId())).SessionId);
        }
    }
}
