// The start: does the service host's part through the stand-in ServiceCollection, and takes one
// session through its life on the application that the command line names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Application.Core;
using Melmedex.DataModel.Core;
using Melmedex.HPC.Users;
using Melmedex.Monitoring.Core;
using Melmedex.Permissions.Core;
using Melmedex.Tools.Common;
using Melmedex.Tools.MailHelper;
using Melmedex.Workflows.Agent;
using Melmedex.Workflows.Core;
using Melmedex.Workflows.Core.Runtime;
using Melmedex.Workflows.Core.Settings;
using MongoDB.Bson.Serialization;

namespace Melmedex.Application.Core.Example
{
    /// <summary>
    /// Takes one session through its whole life. Main starts the service host with the settings
    /// from CreateSettings, loads the application JSON through ReadApplication into the
    /// Applications store, then creates and runs a session and publishes a completed-state event
    /// for it. It then reads the session and its summary again, prints the last monitor message of
    /// the main thread, and lists each mail in a temporary pickup folder with the subject that
    /// ReadSubject finds. The host must be started before any GetService call, and the application
    /// must be stored before GetApplication reads it back.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // The first four arguments are positional, and any further ones are name=value inputs;
            // too few arguments end the run with exit code 2.
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: <application.json> <user-id> <e-mail> <session-name> [input=value ...]");
                return 2;
            }

            // A new uniquely named folder is made on each run, so the mails listed at the end come
            // only from this run; the mail service writes into it as its pickup directory.
            var mailFolder = Directory.CreateTempSubdirectory("melmedex-mails-").FullName;
            await ServiceCollection.StartAsync(CreateSettings(args[1], args[2], mailFolder));
            var applicationsService = ServiceCollection.Instance.GetService<ApplicationsService>();
            var sessionManager = ServiceCollection.Instance.GetService<SessionManager>();

            var stored = ReadApplication(args[0]);
            applicationsService.Store.StoreObject(stored._id, stored);
            var application = applicationsService.GetApplication(stored._id);
            Console.WriteLine($"Application {application._id}: {application.Name}, {application.Workflows.Count} workflow(s)");

            // Each extra argument is split at its first '=' only, so "a=b=c" gives key "a" and
            // value "b=c", and an argument with no '=' maps to null. A repeated key makes
            // ToDictionary throw. These inputs go to RunSessionAsync, while InitSessionAsync gets
            // an empty dictionary.
            var inputs = args.Skip(4).Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => (object)p.ElementAtOrDefault(1));
            var session = await applicationsService.InitSessionAsync(args[3], application, args[1], args[1], new Dictionary<string, object>());
            Console.WriteLine($"Session {session.GetId()} created: {session.State}");

            await applicationsService.RunSessionAsync(session, application, inputs);
            Console.WriteLine($"Session {session.GetId()}: {session.State}, workflow {session.RunningWorkflowId}, template {application.GetTemplate(session.State, session.RunningWorkflowId)}");

            // As the workflow engine would: the top workflow has completed.
            await ServiceCollection.Instance.GetService<NotificationManager>().PublishTopicEventAsync(session, new WorkflowStateChangeEventData() { State = BlockState.Completed });

            // The session is fetched again by id, so the printed state is the one held by the
            // session manager after the event.
            session = sessionManager.GetSessionById(session.GetId());
            var summary = SessionSummary.Get(session.GetId());
            Console.WriteLine($"Session {session.State}; summary {summary.State}, completed at {summary.CompletedTime:u}");
            Console.WriteLine($"Main transcript: {Monitor.Instance.Messages[session.MainThread.ThreadId].LastOrDefault()}");
            // Sorting by last write time lists the mails in the order they were written.
            foreach (var mail in Directory.GetFiles(mailFolder, "*.eml").OrderBy(File.GetLastWriteTimeUtc))
                Console.WriteLine($"Mail {mail}: {ReadSubject(mail)}");
            return 0;
        }

        /// <summary>
        /// The three data store names declared first are the same names the session manager and
        /// applications settings point to. The single user profile carries the id and e-mail given
        /// on the command line.
        /// </summary>
        public static List<ServiceSettings> CreateSettings(string userId, string email, string mailFolder)
        {
            return new List<ServiceSettings>()
            {
                new DataStoreServiceSettings() { DataStoreNames = { "Applications", "Sessions", "SessionSummaries" } },
                new ServiceSettings() { Type = typeof(PermissionsService).GetTypeAndAssemblyName() },
                new NotificationManagerSettings(),
                new ServiceSettings() { Type = typeof(AgentManagerService).GetTypeAndAssemblyName() },
                new ExternalUrisServiceSettings() { Uris = { ["Portal"] = "http://localhost:5000/" } },
                new ControllerSettings() { Version = "engine-1.0" },
                new UserManagerSettings() { Users = { new UserProfile() { Id = userId, Email = email } } },
                new MailServiceSettings() { PickupDirectory = mailFolder, From = "portal@example.com" },
                new ServiceSettings() { Type = typeof(Monitor).GetTypeAndAssemblyName() },
                new SessionManagerSettings() { SessionDataStoreName = "Sessions", SessionSummaryDataStoreName = "SessionSummaries" },
                new WorkflowSetupServiceSettings(),
                new ApplicationsServiceSettings() { ApplicationsDataStoreName = "Applications" },
            };
        }

        // An application written by hand as JSON; an action block names its kind with "_t".
        public static Application ReadApplication(string path)
        {
            // The whole file is read as one string, which the BSON serializer parses as JSON text
            // into an Application.
            return BsonSerializer.Deserialize<Application>(File.ReadAllText(path));
        }

        public static string ReadSubject(string emlFile)
        {
            // Only the first line that starts with "Subject: " is used, and the match is
            // case-sensitive. First throws if no line matches.
            return File.ReadLines(emlFile).First(l => l.StartsWith("Subject: ")).Substring("Subject: ".Length);
        }
    }
}
