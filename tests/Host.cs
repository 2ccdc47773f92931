/*
 * Starts the services from the example program's settings, with one user and a temporary mail
 * folder. It then offers shortcuts over the shared service collection: store the sample
 * application, create or run a session, subscribe to topics, read written mails and assert a
 * session's end. StartAsync must run before the static helpers, since they all go through
 * ServiceCollection.Instance. Dispose only deletes the mail folder. Parallel test runs are turned
 * off for the assembly because every test uses that one static instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Application.Core.Example;
using Melmedex.Monitoring.Core;
using Melmedex.Permissions.Core;
using Melmedex.Tools.Common;
using Melmedex.Workflows.Core;
using Melmedex.Workflows.Core.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melmedex.Application.Core.Tests
{
    // Starts the services as the example does, through the stand-in host.
    public sealed class Host : IDisposable
    {
        public const string UserId = "alice";
        public const string Email = "alice@example.com";

        /// <summary>
        /// Each host creates one fresh folder when it is constructed, and the mail settings point
        /// at it.
        /// </summary>
        public string MailFolder { get; } = Directory.CreateTempSubdirectory("melmedex-mails-").FullName;

        /// <summary>
        /// The optional callback edits the settings list after the example builds it and before the
        /// services start, so a test can swap, add or remove a service.
        /// </summary>
        public static async Task<Host> StartAsync(Action<List<ServiceSettings>> configure = null)
        {
            var host = new Host();
            var settings = Program.CreateSettings(UserId, Email, host.MailFolder);
            configure?.Invoke(settings);
            await ServiceCollection.StartAsync(settings);
            return host;
        }

        public static T Get<T>() where T : Service
        {
            return ServiceCollection.Instance.GetService<T>();
        }

        // The sample application of the example, stored and read back as the services read it.
        public static Application StoreSample()
        {
            var application = Program.ReadApplication("sample-application.json");
            Get<ApplicationsService>().Store.StoreObject(application._id, application);
            // Reading the application back through the service gives tests the object as the
            // services see it, not the one read from file.
            return Get<ApplicationsService>().GetApplication(application._id);
        }

        public static Task<Session> InitSampleAsync(Application application, string name = "job")
        {
            // The host user is both owner and submitter, and the inputs are null.
            return Get<ApplicationsService>().InitSessionAsync(name, application, UserId, UserId, null);
        }

        public static async Task<Session> RunSampleAsync(Application application, string name = "job")
        {
            var session = await InitSampleAsync(application, name);
            // Every run uses a Mesh input of "coarse", which other tests look for in the stored
            // inputs and in the request sent.
            await Get<ApplicationsService>().RunSessionAsync(session, application, new Dictionary<string, object>() { ["Mesh"] = "coarse" });
            return session;
        }

        // The events of a topic that reach a subscriber, which then runs the handler.
        public static List<TopicEventData> Subscribe(string topic, Func<TopicEventData, Task> handler = null)
        {
            var received = new List<TopicEventData>();
            // The event is recorded before the handler runs, so a handler that throws still leaves
            // it in the list. Without a handler, a completed task is returned.
            Get<NotificationManager>().SubscribeToTopic(topic, d => { received.Add(d); return handler?.Invoke(d) ?? Task.CompletedTask; });
            return received;
        }

        // The session's end in that state, with the whole clean-up: summary, instances, token, transcript, mail.
        public void AssertEndedAndCleared(Session session, SessionState state, string subject, string transcript)
        {
            var stored = Get<SessionManager>().GetSessionById(session.GetId());
            var summary = SessionSummary.Get(session.GetId());
            // CompletedTime must equal the stored session's LastStateChange.
            Assert.Equal((state, state, stored.LastStateChange), (stored.State, summary.State, summary.CompletedTime));
            Assert.False(Get<Controller>().Instances.ContainsKey(session.GetId()));
            // The session's token permission entry must be gone.
            Assert.DoesNotContain(Get<PermissionsService>().Entries, e => e.ResourceId == "token_" + session.GetId());
            Assert.Equal(transcript, Monitor.Instance.Messages[stored.MainThread.ThreadId].Last());
            Assert.Contains(Mails(), m => m.Contains("Subject: " + subject) && m.Contains($"To: \"{Email}\" <{Email}>"));
        }

        // The mails written, quoted-printable soft breaks undone.
        public string[] Mails()
        {
            // Only .eml files are read. Removing "=\r\n" rejoins wrapped lines and "=3D" becomes
            // "=", so tests can search for whole strings.
            return Directory.GetFiles(MailFolder, "*.eml").Select(f => File.ReadAllText(f).Replace("=\r\n", "").Replace("=3D", "=")).ToArray();
        }

        public void Dispose()
        {
            Directory.Delete(MailFolder, true);
        }
    }
}
