/*
 * Tests how two kinds of event reach people or sessions. An alert published for a session is
 * written as a mail to the session owner, with subject wording chosen by alert level. An agent's
 * task report becomes a custom event on a topic named after the task state. Mails are read back
 * from the host's mail folder.
 */
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Workflows.Agent;
using Melmedex.Workflows.Core;
using Melmedex.Workflows.Core.Runtime.Library;
using Xunit;

namespace Melmedex.Application.Core.Tests
{
    public class EventTests
    {
        [Theory]
        [InlineData(AlertLevel.Information, "Notification for job job: Mesh refined")]
        [InlineData(AlertLevel.Error, "Alert for job job: Mesh refined")]
        public async Task AnAlertEventMailsTheSessionsOwner(AlertLevel level, string subject)
        {
            using var host = await Host.StartAsync();
            var session = await Host.InitSampleAsync(Host.StoreSample());

            // ShortMessage goes into the subject and Message into the body.
            await Host.Get<NotificationManager>().PublishTopicEventAsync(session, new AlertEventData() { AlertLevel = level, ShortMessage = "Mesh refined", Message = "The mesh has 2000 cells." });

            var mail = Assert.Single(host.Mails());
            // Information gives a "Notification for job" subject and Error gives an "Alert for
            // job" subject, per the inline data.
            Assert.Contains("Subject: " + subject, mail);
            Assert.Contains("To: \"alice@example.com\" <alice@example.com>", mail);
            Assert.Contains("The mesh has 2000 cells.", mail);
            // The body carries a link to the session's page.
            Assert.Contains($"http://localhost:5000/sessions/{session.GetId()}", mail);
        }

        [Theory]
        [InlineData(AgentTaskState.Completed, "CompletedAgentTask")]
        [InlineData(AgentTaskState.Interrupted, "InterruptedAgentTask")]
        [InlineData(AgentTaskState.Failed, "FailedAgentTask")]
        public async Task AnAgentsTaskResultIsPublishedToItsSession(AgentTaskState state, string topic)
        {
            using var host = await Host.StartAsync();
            var session = await Host.InitSampleAsync(Host.StoreSample());
            // One subscription per possible topic, so the assertion shows that only the matching
            // topic received anything.
            var received = new[] { "CompletedAgentTask", "InterruptedAgentTask", "FailedAgentTask" }.Select(name => Host.Subscribe(name)).ToList();
            var agents = Host.Get<AgentManagerService>();

            // A report with no SessionId is dropped; only the second call publishes.
            agents.ReportTaskCompleted(new TaskEventArgs() { TaskId = "task1", State = state, Message = "no session" });
            agents.ReportTaskCompleted(new TaskEventArgs() { SessionId = session.GetId(), TaskId = "task1", State = state, Message = "done" });

            var data = (CustomEventData)Assert.Single(received.SelectMany(r => r));
            // MessageId joins TaskCompleted_, the state and the task id, e.g.
            // TaskCompleted_Failed_task1. BlockId carries the task id and Data carries the
            // message.
            Assert.Equal((topic, session.GetId(), "task1", "done", $"TaskCompleted_{state}_task1"), (data.TopicName, data.ContextId, data.BlockId, data.Data, data.MessageId));
        }
    }
}
