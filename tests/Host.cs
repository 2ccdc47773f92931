using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Application.Core.Example;
using Melmedex.Tools.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melmedex.Application.Core.Tests
{
    // Starts the services as the example does, through the stand-in host.
    public sealed class Host : IDisposable
    {
        public const string UserId = "alice";
        public const string Email = "alice@example.com";

        public string MailFolder { get; } = Directory.CreateTempSubdirectory("melmedex-mails-").FullName;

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
            return Get<ApplicationsService>().GetApplication(application._id);
        }

        public static async Task<Session> RunSampleAsync(Application application, string name = "job")
        {
            var applications = Get<ApplicationsService>();
            var session = await applications.InitSessionAsync(name, application, UserId, UserId, new Dictionary<string, object>());
            await applications.RunSessionAsync(session, application, new Dictionary<string, object>() { ["Mesh"] = "coarse" });
            return session;
        }

        // The mails written, quoted-printable soft breaks undone.
        public string[] Mails()
        {
            return Directory.GetFiles(MailFolder, "*.eml").Select(f => File.ReadAllText(f).Replace("=\r\n", "").Replace("=3D", "=")).ToArray();
        }

        public void Dispose()
        {
            Directory.Delete(MailFolder, true);
        }
    }
}
