/*
 * Checks that services started from settings are linked to each other. The applications service
 * uses the "Applications" data store and the shared notification manager. A session from the
 * session manager gets the configured engine version and is found by the controller's context
 * lookup. A Failed top-workflow state published afterwards marks the stored session Failed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Melmedex.DataModel.Core;
using Melmedex.Workflows.Core;
using Melmedex.Workflows.Core.Runtime;
using Xunit;

namespace Melmedex.Application.Core.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public async Task ServicesStartFromTheirSettingsAndJoinTheirParts()
        {
            using var host = await Host.StartAsync();
            var applications = Host.Get<ApplicationsService>();
            var sessionManager = Host.Get<SessionManager>();
            var controller = Host.Get<Controller>();

            Assert.Same(Host.Get<DataStoreService>().DataStores["Applications"], applications.Store);
            Assert.Same(Host.Get<NotificationManager>(), applications.NotificationManager);

            var session = await sessionManager.CreateSessionAsync("job", "app", "App", Host.UserId, Host.UserId, new Dictionary<string, object>());
            // The session must be stored before the controller lookup and the state event, since
            // both read it by id.
            sessionManager.StoreSession(session);
            Assert.Equal("engine-1.0", session.WorkflowEngineVersion);
            Assert.Equal(session.GetId(), controller.ControllerSettings.GetContextFunc(session.GetId()).GetId());

            await applications.NotificationManager.PublishTopicEventAsync(session, new WorkflowStateChangeEventData() { State = BlockState.Failed });
            Assert.Equal(SessionState.Failed, sessionManager.GetSessionById(session.GetId()).State);
        }
    }
}
