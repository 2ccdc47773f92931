/*
 * Tests a session's life from creation to end. InitSessionAsync stores a Running session with
 * owner, application and engine version, and writes its summary. It grants the owner Execute, Read
 * and Write, adds a read entry on the session token, and opens five monitor threads.
 * RunSessionAsync instantiates the first exec's workflow on the controller. An end state of the
 * top workflow ends the session and runs the clean-up that AssertEndedAndCleared checks, while
 * Running or sub-workflow states change nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Monitoring.Core;
using Melmedex.Permissions.Core;
using Melmedex.Resource.Core;
using Melmedex.Tools.Common;
using Melmedex.Workflows.Core;
using Melmedex.Workflows.Core.Runtime;
using Xunit;

namespace Melmedex.Application.Core.Tests
{
    public class SessionLifeTests
    {
        [Fact]
        public async Task InitSessionCreatesAStoredRunningSessionWithSummaryPermissionsAndThreads()
        {
            using var host = await Host.StartAsync();
            var application = Host.StoreSample();

            // Owner and submitter differ here, so the test can tell which field keeps which.
            var session = await Host.Get<ApplicationsService>().InitSessionAsync("job", application, Host.UserId, "bob", new Dictionary<string, object>());

            var stored = Host.Get<SessionManager>().GetSessionById(session.GetId());
            Assert.Equal((Host.UserId, application._id, application.Name, SessionState.Running, "engine-1.0"),
                (stored._ownerId, stored.ApplicationId, stored.ApplicationName, stored.State, stored.WorkflowEngineVersion));
            var summary = SessionSummary.Get(session.GetId());
            Assert.Equal((Host.UserId, "bob", SessionState.Running), (summary.UserId, summary.Submitter, summary.State));

            var entries = Host.Get<PermissionsService>().Entries;
            // The entries are expected in the order Execute, Read, Write.
            Assert.Equal(new[] { AccessType.Execute, AccessType.Read, AccessType.Write },
                entries.Where(e => e.ResourceId == session.GetId() && e.PrincipalId == Host.UserId).Select(e => e.Access));
            Assert.Single(entries, e => e.ResourceId == "token_" + session.GetId() && e.Access == AccessType.Read);

            var threads = new[] { stored.WorkflowThread, stored.MainThread, stored.WorkflowStateThread, stored.DebugThread, stored.AnalyticsThread };
            Assert.Equal(new[] { "WorkflowEventOrState", "MainTranscript", "WorkflowState", "Debug", "Analytics" },
                threads.Select(t => Monitor.Instance.Threads[t.ThreadId].Name));
        }

        [Fact]
        public async Task InitSessionIsRefusedWithoutCreditAndAtTheRunningSessionLimit()
        {
            // Adding the ResourceManager to the settings brings credit and limit checks into
            // session creation.
            using var host = await Host.StartAsync(s => s.Add(new ServiceSettings() { Type = typeof(ResourceManager).GetTypeAndAssemblyName() }));
            var applications = Host.Get<ApplicationsService>();
            var resources = Host.Get<ResourceManager>();
            var application = Host.StoreSample();

            // No credit has been granted yet, so creation is refused.
            await Assert.ThrowsAsync<NotEnoughCreditException>(() => applications.InitSessionAsync("job", application, Host.UserId, Host.UserId, null));

            resources.GrantCredit(Host.UserId, "DataStorage");
            // With DataStorage credit and a limit of one session, the first creation passes. The
            // second is refused with both the count and the limit at 1.
            resources.SetLimit(Host.UserId, "SessionCount", 1);
            await applications.InitSessionAsync("first", application, Host.UserId, Host.UserId, null);
            var refusal = await Assert.ThrowsAsync<ExceedJobLimitException>(() => applications.InitSessionAsync("second", application, Host.UserId, Host.UserId, null));
            Assert.Equal((1, 1), (refusal.RunningJobCount, refusal.Limit));
        }

        [Fact]
        public async Task RunSessionInstantiatesTheFirstExecsWorkflowOnTheController()
        {
            using var host = await Host.StartAsync();
            var application = Host.StoreSample();
            // Cast is lazy, so at assertion time it reads the list the subscription filled.
            var actions = Host.Subscribe("ActionEvent").Cast<ActionEventData>();

            var session = await Host.RunSampleAsync(application);

            var stored = Host.Get<SessionManager>().GetSessionById(session.GetId());
            var instance = Assert.Single(Host.Get<Controller>().Instances[session.GetId()]);
            Assert.Equal(instance.InstanceState.Id, stored.RunningWorkflowId);
            // The running state with the Solve workflow id picks the sample's "solve-running"
            // template.
            Assert.Equal("solve-running", application.GetTemplate(stored.State, stored.RunningWorkflowId));
            Assert.Contains("\"coarse\"", stored.InputsAsJson);
            Assert.Equal("engine-1.0", SessionSummary.Get(session.GetId()).WorkflowEngineVersion);
            // Starting the instance publishes an action event named __workflow_start__, carrying
            // the workflow id and the session id.
            Assert.Contains(actions, a => a.ActionName == "__workflow_start__" && a.BlockId == stored.RunningWorkflowId && a.ContextId == session.GetId());
            Assert.Contains("Subject: Job Started - job", Assert.Single(host.Mails()));
        }

        [Fact]
        public async Task RunSessionRefusesAnExecThatNamesNoWorkflow()
        {
            using var host = await Host.StartAsync();
            var application = Host.StoreSample();
            var session = await Host.InitSampleAsync(application);
            // The exec is changed after creation but before the run, so RunSessionAsync finds it
            // naming a workflow the application lacks.
            application.Execs[0].Workflow = "Missing";

            var error = await Assert.ThrowsAsync<Exception>(() => Host.Get<ApplicationsService>().RunSessionAsync(session, application, null));
            Assert.Equal("Can't find workflow Missing.", error.Message);
        }

        [Theory]
        [InlineData(BlockState.Completed, SessionState.Completed, "Job Completed - job", "The job has completed.")]
        [InlineData(BlockState.Failed, SessionState.Failed, "Job Failed - job", "The job has failed.")]
        [InlineData(BlockState.Interrupted, SessionState.Interrupted, "Job Interrupted - job", "The job has been interrupted.")]
        [InlineData(BlockState.SoftInterrupted, SessionState.SoftInterrupted, "Job status changed: SoftInterrupted - job", "The job has change status to SoftInterrupted.")]
        public async Task AnEndStateOfTheTopWorkflowEndsTheSessionAndCleansUp(BlockState state, SessionState expected, string subject, string transcript)
        {
            using var host = await Host.StartAsync();
            var session = await Host.RunSampleAsync(Host.StoreSample());

            // A state change with no ParentWorkflowId counts as the top workflow's.
            await Host.Get<NotificationManager>().PublishTopicEventAsync(session, new WorkflowStateChangeEventData() { State = state });

            host.AssertEndedAndCleared(session, expected, subject, transcript);
        }

        [Fact]
        public async Task RunningAndSubWorkflowStatesEndNothing()
        {
            using var host = await Host.StartAsync();
            var session = await Host.RunSampleAsync(Host.StoreSample());
            var notifications = Host.Get<NotificationManager>();

            // A Failed state that carries a parent id belongs to a sub-workflow and does not end
            // the session.
            await notifications.PublishTopicEventAsync(session, new WorkflowStateChangeEventData() { State = BlockState.Failed, ParentWorkflowId = session.RunningWorkflowId });
            await notifications.PublishTopicEventAsync(session, new WorkflowStateChangeEventData() { State = BlockState.Running });

            Assert.Equal(SessionState.Running, Host.Get<SessionManager>().GetSessionById(session.GetId()).State);
            Assert.Equal(SessionState.Running, SessionSummary.Get(session.GetId()).State);
            Assert.Single(Host.Get<Controller>().Instances[session.GetId()]);
            // Only the start mail was written.
            Assert.Single(host.Mails());
        }
    }
}
