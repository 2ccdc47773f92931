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
using Melmedex.Workflows.Core.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melmedex.Application.Core.Tests
{
    // Starts the services through the stand-in host, as the service host would.
    public sealed class Host : IDisposable
    {
        public const string UserId = "alice";
        public const string Email = "alice@example.com";

        public string MailFolder { get; } = Directory.CreateTempSubdirectory("melmedex-mails-").FullName;

        public static async Task<Host> StartAsync(Action<List<ServiceSettings>> configure = null)
        {
            var host = new Host();
            var settings = new List<ServiceSettings>()
            {
                new DataStoreServiceSettings() { DataStoreNames = { "Applications", "Sessions", "SessionSummaries" } },
                new ServiceSettings() { Type = typeof(PermissionsService).GetTypeAndAssemblyName() },
                new NotificationManagerSettings(),
                new ServiceSettings() { Type = typeof(AgentManagerService).GetTypeAndAssemblyName() },
                new ExternalUrisServiceSettings() { Uris = { ["Portal"] = "http://localhost:5000/" } },
                new ControllerSettings() { Version = "engine-1.0" },
                new UserManagerSettings() { Users = { new UserProfile() { Id = UserId, Email = Email } } },
                new MailServiceSettings() { PickupDirectory = host.MailFolder, From = "portal@example.com" },
                new ServiceSettings() { Type = typeof(Monitor).GetTypeAndAssemblyName() },
                new SessionManagerSettings() { SessionDataStoreName = "Sessions", SessionSummaryDataStoreName = "SessionSummaries" },
                new WorkflowSetupServiceSettings(),
                new ApplicationsServiceSettings() { ApplicationsDataStoreName = "Applications" },
            };
            configure?.Invoke(settings);
            await ServiceCollection.StartAsync(settings);
            return host;
        }

        public static T Get<T>() where T : Service
        {
            return ServiceCollection.Instance.GetService<T>();
        }

        public void Dispose()
        {
            Directory.Delete(MailFolder, true);
        }
    }
}
